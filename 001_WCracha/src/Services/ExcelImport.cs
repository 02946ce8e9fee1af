/*
 * Reads people from the first sheet of an .xlsx file. The first used row is the header; its names
 * are matched case-insensitively to the columns of ExcelTemplate.Colunas, in any order, and other
 * columns are ignored. Each later row becomes one Person: rows with nothing in the known columns
 * are skipped silently, rows without NOME or with a CODIGO that is not a whole number are skipped
 * with a warning, and an unreadable date or photo only costs that field. Warnings name the row
 * number as Excel shows it. Nothing is written to the database here.
 */
using System.Globalization;
using ClosedXML.Excel;
using WCracha.Models;
using WCracha.Views;

namespace WCracha.Services;

/// <summary>Resultado da leitura de uma planilha: pessoas lidas e avisos.</summary>
public class ImportResult
{
    public List<Person> People { get; } = new();
    public List<string> Warnings { get; } = new();
    /// <summary>Número de pessoas lidas.</summary>
    public int Total => People.Count;
}

/// <summary>Importação de pessoas de planilha Excel (.xlsx).</summary>
public static class ExcelImport
{
    private static readonly string[] FormatosData = ["dd/MM/yyyy", "d/M/yyyy"];
    /// <summary>Valores de IMPRIME que querem dizer sim (também no banco antigo, Db.ImportFrom).</summary>
    internal static readonly string[] Sim = ["S", "SIM", "X", "1", "TRUE"];

    /// <summary>Lê a primeira aba da planilha. Erros de arquivo (inexistente, não é xlsx) saem como exceção.</summary>
    public static ImportResult Read(string path)
    {
        var res = new ImportResult();
        using var wb = new XLWorkbook(path);
        var ws = wb.Worksheet(1);
        var cab = ws.FirstRowUsed();
        // Header name -> column number; a repeated name keeps its first column.
        var col = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        if (cab != null)
            foreach (var c in cab.CellsUsed())
            {
                var nome = c.GetString().Trim();
                if (ExcelTemplate.Colunas.Contains(nome, StringComparer.OrdinalIgnoreCase)) col.TryAdd(nome, c.Address.ColumnNumber);
            }
        if (cab == null || !col.ContainsKey("NOME"))
        {
            res.Warnings.Add("A planilha não tem a coluna NOME; nenhuma pessoa foi lida.");
            return res;
        }
        int ultima = ws.LastRowUsed()!.RowNumber();
        for (int n = cab.RowNumber() + 1; n <= ultima; n++)
        {
            // Text of a known column; "" when the column is absent or the cell is blank.
            string T(string c) => col.TryGetValue(c, out var i) ? ws.Cell(n, i).GetString().Trim() : "";
            if (col.Keys.All(c => T(c) == "")) continue;
            if (T("NOME") == "") { res.Warnings.Add($"Linha {n}: sem NOME, linha ignorada."); continue; }
            int id = 0;
            if (T("CODIGO") != "" && !TryCodigo(ws.Cell(n, col["CODIGO"]), out id))
            {
                res.Warnings.Add($"Linha {n}: CODIGO \"{T("CODIGO")}\" não é um número inteiro, linha ignorada.");
                continue;
            }
            DateTime? D(string c)
            {
                if (T(c) == "") return null;
                var cel = ws.Cell(n, col[c]);
                if (cel.Value.IsDateTime) return cel.Value.GetDateTime().Date;
                if (DateTime.TryParseExact(T(c), FormatosData, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
                res.Warnings.Add($"Linha {n}: data inválida em {c} (\"{T(c)}\"), campo deixado em branco.");
                return null;
            }
            var p = new Person
            {
                Id = id, Nome = T("NOME"), PrimeiroNome = T("PRIMEIRO_NOME"), CargoFuncao = T("CARGO_FUNCAO"),
                Setor = T("SETOR"), Cpf = T("CPF"), Rg = T("RG"), Pai = T("PAI"), Mae = T("MAE"), CodBarra = T("CODBARRA"),
                DataAdmissao = D("DATA_ADMISSAO"), DataNasc = D("DATA_NASC"), Validade = D("VALIDADE"),
            };
            if (T("IMPRIME") != "") p.Imprime = Sim.Contains(T("IMPRIME"), StringComparer.OrdinalIgnoreCase);
            if (T("FOTO") != "")
            {
                var arq = T("FOTO");
                try { p.Foto = File.Exists(arq) ? UiKit.PrepararFoto(arq) : null; } catch { p.Foto = null; }
                if (p.Foto == null)
                    res.Warnings.Add($"Linha {n}: foto \"{T("FOTO")}\" " + (File.Exists(arq) ? "ilegível" : "não encontrada") + ", pessoa importada sem foto.");
            }
            res.People.Add(p);
        }
        return res;
    }

    /// <summary>CODIGO como número inteiro não negativo, seja célula numérica ou texto.</summary>
    private static bool TryCodigo(IXLCell c, out int id)
    {
        id = 0;
        if (c.Value.IsNumber)
        {
            var v = c.Value.GetNumber();
            if (v != Math.Floor(v) || v < 0 || v > int.MaxValue) return false;
            id = (int)v;
            return true;
        }
        return int.TryParse(c.GetString().Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out id);
    }
}
