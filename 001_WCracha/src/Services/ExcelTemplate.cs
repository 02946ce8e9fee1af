/*
 * Writes the import template: one sheet whose first row names every column ExcelImport accepts,
 * in the order of Colunas, and whose second row is Person.Exemplo(). Dates are stored as Excel
 * dates shown dd/mm/yyyy and IMPRIME as "S", so reading the file back gives the same person.
 */
using ClosedXML.Excel;
using WCracha.Models;

namespace WCracha.Services;

/// <summary>Planilha modelo para importação de pessoas.</summary>
public static class ExcelTemplate
{
    /// <summary>Colunas aceitas na importação, na ordem da planilha modelo.</summary>
    public static readonly string[] Colunas =
    [
        "CODIGO", "NOME", "PRIMEIRO_NOME", "CARGO_FUNCAO", "SETOR", "DATA_ADMISSAO", "DATA_NASC",
        "CPF", "RG", "PAI", "MAE", "VALIDADE", "CODBARRA", "IMPRIME", "FOTO"
    ];

    /// <summary>Grava em <paramref name="path"/> a planilha com o cabeçalho e uma linha de exemplo.</summary>
    public static void Write(string path)
    {
        var p = Person.Exemplo();
        // One value per entry of Colunas, in the same order; FOTO stays blank (no example file).
        XLCellValue[] linha =
        [
            p.Id, p.Nome, p.PrimeiroNome, p.CargoFuncao, p.Setor, Data(p.DataAdmissao), Data(p.DataNasc),
            p.Cpf, p.Rg, p.Pai, p.Mae, Data(p.Validade), p.CodBarra, p.Imprime ? "S" : "N", Blank.Value
        ];
        using var wb = new XLWorkbook();
        var ws = wb.Worksheets.Add("Pessoas");
        for (int i = 0; i < Colunas.Length; i++)
        {
            ws.Cell(1, i + 1).Value = Colunas[i];
            var c = ws.Cell(2, i + 1);
            c.Value = linha[i];
            if (c.Value.IsDateTime) c.Style.DateFormat.Format = "dd/mm/yyyy";
        }
        ws.Row(1).Style.Font.Bold = true;
        ws.Columns(1, Colunas.Length).AdjustToContents();
        wb.SaveAs(path);
    }

    private static XLCellValue Data(DateTime? d) => d.HasValue ? d.Value : Blank.Value;
}
