/*
 * Checks ExcelImport.Read on spreadsheets built on the spot with ClosedXML. The cases are a round
 * trip of the template's example person, an unreadable date, a missing NOME column, bad codes and
 * nameless rows, the values IMPRIME accepts, and a missing photo file. Planilha gives each sheet a
 * GUID name inside one temporary folder, so tests never share a file. Warnings cite spreadsheet
 * rows, with the header as row 1.
 */
using ClosedXML.Excel;
using SkiaSharp;
using WCracha.Models;
using WCracha.Services;
using Xunit;

namespace WCracha.Tests;

public class ExcelTests
{
    private static readonly string Dir = Directory.CreateTempSubdirectory("wcracha-xlsx-").FullName;

    // Grava uma planilha cuja primeira linha é o cabeçalho; null deixa a célula vazia.
    private static string Planilha(params object?[][] linhas)
    {
        var path = Path.Combine(Dir, Guid.NewGuid() + ".xlsx");
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("P");
        for (int r = 0; r < linhas.Length; r++)
            for (int c = 0; c < linhas[r].Length; c++)
                ws.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(linhas[r][c]);
        wb.SaveAs(path);
        return path;
    }

    [Fact]
    public void ModeloLidoDeVoltaDaAPessoaExemplo()
    {
        var path = Path.Combine(Dir, "modelo.xlsx");
        // Writes the template and reads it back: it must yield exactly the example person and no
        // warnings.
        ExcelTemplate.Write(path);
        var res = ExcelImport.Read(path);
        Assert.Empty(res.Warnings);
        var p = Assert.Single(res.People);
        var e = Person.Exemplo();
        Assert.Equal((e.Id, e.Nome, e.PrimeiroNome, e.CargoFuncao, e.Setor, e.Cpf, e.Rg, e.Pai, e.Mae, e.CodBarra),
            (p.Id, p.Nome, p.PrimeiroNome, p.CargoFuncao, p.Setor, p.Cpf, p.Rg, p.Pai, p.Mae, p.CodBarra));
        Assert.Equal((e.DataAdmissao, e.DataNasc, e.Validade, e.Imprime), (p.DataAdmissao, p.DataNasc, p.Validade, p.Imprime));
    }

    [Fact]
    public void DataIlegivelAvisaEFicaVazia()
    {
        // 31/02/1990 is not a real date, so DATA_NASC stays null and gets a warning. "5/6/2030" is
        // read day first, as 5 June 2030.
        var res = ExcelImport.Read(Planilha(["NOME", "DATA_NASC", "VALIDADE"], ["Ana", "31/02/1990", "5/6/2030"]));
        var p = Assert.Single(res.People);
        Assert.Null(p.DataNasc);
        Assert.Equal(new DateTime(2030, 6, 5), p.Validade);
        var w = Assert.Single(res.Warnings);
        Assert.Contains("Linha 2", w);
        Assert.Contains("DATA_NASC", w);
    }

    [Fact]
    public void SemColunaNomeNaoLeNinguem()
    {
        // "NOME COMPLETO" does not count as the NOME column, so no row is read and the single
        // warning names NOME.
        var res = ExcelImport.Read(Planilha(["NOME COMPLETO", "CPF"], ["Ana", "1"]));
        Assert.Equal(0, res.Total);
        Assert.Contains("NOME", Assert.Single(res.Warnings));
    }

    [Fact]
    public void CodigoInvalidoELinhaSemNomeSaoIgnorados()
    {
        // Cabeçalho em outra ordem e caixa, com coluna desconhecida; a linha 5 fica vazia.
        var res = ExcelImport.Read(Planilha(["obs", "codigo", "Nome"], ["x", "12a", "Ana"], [null, 7, "Bia"],
            ["y", 8, null], [null, null, null], [null, null, "Caio"]));
        // Row 2 ("12a") and row 4 (no name) each warn and are dropped. Empty row 5 is skipped
        // silently, and Caio's blank code becomes Id 0.
        Assert.Equal([(7, "Bia"), (0, "Caio")], res.People.Select(p => (p.Id, p.Nome)));
        Assert.Equal(2, res.Warnings.Count);
        Assert.StartsWith("Linha 2:", res.Warnings[0]);
        Assert.StartsWith("Linha 4:", res.Warnings[1]);
    }

    [Fact]
    public void ImprimeAceitaSimXUmETrue()
    {
        var res = ExcelImport.Read(Planilha(["NOME", "IMPRIME"], ["a", "sim"], ["b", "X"], ["c", 1], ["d", true],
            ["e", "s"], ["f", null], ["g", "N"], ["h", "talvez"]));
        // The empty cell for f also counts as true; only "N" and unknown text like "talvez" give
        // false.
        Assert.Equal([true, true, true, true, true, true, false, false], res.People.Select(p => p.Imprime));
    }

    [Fact]
    public void FotoAusenteAvisaEMantemAPessoa()
    {
        // A real 40x30 PNG is written, so the first photo path exists.
        using (var bmp = new SKBitmap(40, 30))
        using (var f = File.Create(Path.Combine(Dir, "rosto.png")))
            bmp.Encode(f, SKEncodedImageFormat.Png, 100);
        // nada.jpg is never created: row 3 warns, but Bia is still imported with a null Foto.
        var res = ExcelImport.Read(Planilha(["NOME", "FOTO"], ["Ana", Path.Combine(Dir, "rosto.png")], ["Bia", Path.Combine(Dir, "nada.jpg")]));
        Assert.Equal(2, res.Total);
        Assert.NotNull(res.People[0].Foto);
        Assert.Null(res.People[1].Foto);
        Assert.StartsWith("Linha 3:", Assert.Single(res.Warnings));
    }
}
