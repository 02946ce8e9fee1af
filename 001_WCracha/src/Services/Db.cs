/*
 * The people register in one SQLite file (Storage.DbPath), one table with the photo as a BLOB.
 * Every call opens its own connection. List returns people in Id order; Save inserts when Id is 0
 * and updates otherwise; Upsert keeps a positive Id given by the spreadsheet's CODIGO. ImportFrom
 * reads the old program's database by the spreadsheet's column names.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Data.Sqlite;
using WCracha.Models;

namespace WCracha.Services;

/// <summary>Banco de pessoas (SQLite).</summary>
public static class Db
{
    /// <summary>
    /// Column list shared by SELECT, INSERT and UPDATE. Its order fixes the reader indices 1 to 14
    /// in List, and each name also serves as a parameter name, prefixed with $ in Parametros.
    /// </summary>
    private const string Colunas =
        "Nome, PrimeiroNome, CargoFuncao, Setor, Cpf, Rg, Pai, Mae, CodBarra, DataNasc, DataAdmissao, Validade, Imprime, Foto";

    /// <summary>
    /// Opens the register database, or the given file when path is set. ReadWriteCreate creates the
    /// register file if it is missing; ImportFrom passes readOnly for the other program's file.
    /// </summary>
    private static SqliteConnection Open(string? path = null, bool readOnly = false)
    {
        // With pooling off, disposing each connection at the end of a call releases the file
        // instead of leaving it held by a pool.
        var cs = new SqliteConnectionStringBuilder
        {
            DataSource = path ?? Storage.DbPath,
            Mode = readOnly ? SqliteOpenMode.ReadOnly : SqliteOpenMode.ReadWriteCreate,
            Pooling = false
        };
        var c = new SqliteConnection(cs.ToString());
        c.Open();
        return c;
    }

    /// <summary>Cria a tabela se ainda não existe.</summary>
    public static void Init()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Text columns are NOT NULL with '' defaults, which is why List can call GetString on
        // them. Dates stay nullable TEXT in yyyy-MM-dd, and Imprime is 0 or 1.
        cmd.CommandText = @"CREATE TABLE IF NOT EXISTS Pessoas (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            Nome TEXT NOT NULL DEFAULT '', PrimeiroNome TEXT NOT NULL DEFAULT '',
            CargoFuncao TEXT NOT NULL DEFAULT '', Setor TEXT NOT NULL DEFAULT '',
            Cpf TEXT NOT NULL DEFAULT '', Rg TEXT NOT NULL DEFAULT '',
            Pai TEXT NOT NULL DEFAULT '', Mae TEXT NOT NULL DEFAULT '',
            CodBarra TEXT NOT NULL DEFAULT '',
            DataNasc TEXT, DataAdmissao TEXT, Validade TEXT,
            Imprime INTEGER NOT NULL DEFAULT 1, Foto BLOB)";
        cmd.ExecuteNonQuery();
    }

    /// <summary>Todas as pessoas, em ordem de Id.</summary>
    public static List<Person> List()
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = $"SELECT Id, {Colunas} FROM Pessoas ORDER BY Id";
        using var r = cmd.ExecuteReader();
        var list = new List<Person>();
        while (r.Read())
        {
            // Indices follow SELECT Id, then Colunas: 0 is Id, 1 to 9 are text, 10 to 12 are
            // dates, 13 is Imprime and 14 is Foto. A NULL photo becomes null rather than an empty
            // array.
            list.Add(new Person
            {
                Id = r.GetInt32(0), Nome = r.GetString(1), PrimeiroNome = r.GetString(2),
                CargoFuncao = r.GetString(3), Setor = r.GetString(4), Cpf = r.GetString(5),
                Rg = r.GetString(6), Pai = r.GetString(7), Mae = r.GetString(8), CodBarra = r.GetString(9),
                DataNasc = Data(r, 10), DataAdmissao = Data(r, 11), Validade = Data(r, 12),
                Imprime = r.GetInt64(13) != 0, Foto = r.IsDBNull(14) ? null : (byte[])r[14]
            });
        }
        return list;
    }

    /// <summary>
    /// Reads the yyyy-MM-dd text that Parametros writes; ParseExact throws on any other stored
    /// format.
    /// </summary>
    private static DateTime? Data(SqliteDataReader r, int i) =>
        r.IsDBNull(i) ? null : DateTime.ParseExact(r.GetString(i), "yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>Insere (Id 0, e preenche o novo Id) ou atualiza.</summary>
    public static void Save(Person p)
    {
        // Id 0 marks a person not yet stored; any other Id is updated in place, and an Id with no
        // matching row changes nothing.
        if (p.Id == 0) Insert(p); else Update(p);
    }

    public static void Delete(int id)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "DELETE FROM Pessoas WHERE Id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    public static bool Exists(int id)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM Pessoas WHERE Id = $id";
        cmd.Parameters.AddWithValue("$id", id);
        // COUNT(*) comes back from SQLite as a long.
        return (long)cmd.ExecuteScalar()! > 0;
    }

    /// <summary>
    /// Atualiza a pessoa de mesmo Id ou a insere mantendo um Id positivo (CODIGO da planilha);
    /// Id 0 recebe um novo. Devolve se já existia.
    /// </summary>
    public static bool Upsert(Person p)
    {
        // A positive Id that is not in the table is inserted with that same Id. For example,
        // CODIGO 42 on an empty table gives a row with Id 42. Only Id 0 or a negative Id gets a
        // new number.
        if (p.Id > 0 && Exists(p.Id)) { Update(p); return true; }
        Insert(p);
        return false;
    }

    private static void Insert(Person p)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Id 0 vira NULL, e o SQLite dá um novo Id.
        cmd.CommandText = $"INSERT INTO Pessoas (Id, {Colunas}) VALUES (NULLIF($id, 0), {Valores}); SELECT last_insert_rowid()";
        Parametros(cmd, p);
        p.Id = (int)(long)cmd.ExecuteScalar()!;
    }

    private static void Update(Person p)
    {
        using var c = Open();
        using var cmd = c.CreateCommand();
        // Builds "Nome = $Nome, PrimeiroNome = $PrimeiroNome, …, Foto = $Foto" from Colunas, so it
        // must be changed together with Colunas and Parametros.
        cmd.CommandText = "UPDATE Pessoas SET " +
            string.Join(", ", Colunas.Split(", ").Select(n => $"{n} = ${n}")) + " WHERE Id = $id";
        Parametros(cmd, p);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Turns Colunas into "$Nome, $PrimeiroNome, …, $Foto" for the VALUES list of Insert.
    /// </summary>
    private static string Valores => string.Join(", ", Colunas.Split(", ").Select(n => "$" + n));

    private static void Parametros(SqliteCommand cmd, Person p)
    {
        // Dates go in as yyyy-MM-dd text in the invariant culture, and a missing date goes in as
        // NULL.
        object D(DateTime? d) => d?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? (object)DBNull.Value;
        cmd.Parameters.AddWithValue("$id", p.Id);
        cmd.Parameters.AddWithValue("$Nome", p.Nome);
        cmd.Parameters.AddWithValue("$PrimeiroNome", p.PrimeiroNome);
        cmd.Parameters.AddWithValue("$CargoFuncao", p.CargoFuncao);
        cmd.Parameters.AddWithValue("$Setor", p.Setor);
        cmd.Parameters.AddWithValue("$Cpf", p.Cpf);
        cmd.Parameters.AddWithValue("$Rg", p.Rg);
        cmd.Parameters.AddWithValue("$Pai", p.Pai);
        cmd.Parameters.AddWithValue("$Mae", p.Mae);
        cmd.Parameters.AddWithValue("$CodBarra", p.CodBarra);
        cmd.Parameters.AddWithValue("$DataNasc", D(p.DataNasc));
        cmd.Parameters.AddWithValue("$DataAdmissao", D(p.DataAdmissao));
        cmd.Parameters.AddWithValue("$Validade", D(p.Validade));
        cmd.Parameters.AddWithValue("$Imprime", p.Imprime ? 1 : 0);
        // The photo is bound explicitly as a BLOB; a null photo becomes NULL.
        cmd.Parameters.Add("$Foto", SqliteType.Blob).Value = (object?)p.Foto ?? DBNull.Value;
    }

    /// <summary>
    /// Copia as pessoas do banco do programa antigo (BancoDeDados.db): a primeira tabela com coluna
    /// NOME, colunas com os nomes da planilha; atualiza pelo CODIGO. Devolve quantas copiou.
    /// </summary>
    public static int ImportFrom(string path)
    {
        if (!System.IO.File.Exists(path)) throw new System.IO.FileNotFoundException("arquivo não encontrado.", path);
        var pessoas = new List<Person>();
        using (var c = Open(path, readOnly: true))
        {
            string? tabela = null;
            HashSet<string> cols = new(StringComparer.OrdinalIgnoreCase);
            using (var cmd = c.CreateCommand())
            {
                // Tables are tried in creation order (rowid of sqlite_master), and the first one
                // with a NOME column is used.
                cmd.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY rowid";
                var nomes = new List<string>();
                // A file that is not a SQLite database fails on this first query, and the error is
                // reported with a readable message.
                try { using var r = cmd.ExecuteReader(); while (r.Read()) nomes.Add(r.GetString(0)); }
                catch (SqliteException) { throw new InvalidOperationException("o arquivo não é um banco SQLite."); }
                foreach (var n in nomes)
                {
                    using var info = c.CreateCommand();
                    info.CommandText = "SELECT name FROM pragma_table_info($t)";
                    info.Parameters.AddWithValue("$t", n);
                    var cs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // Column names are compared ignoring case, so a column named nome or Nome also
                    // matches.
                    using (var r = info.ExecuteReader()) while (r.Read()) cs.Add(r.GetString(0));
                    if (cs.Contains("NOME")) { tabela = n; cols = cs; break; }
                }
            }
            if (tabela == null) throw new InvalidOperationException("nenhuma tabela com a coluna NOME.");
            using var sel = c.CreateCommand();
            // The table name is double-quoted with inner quotes doubled, so it is read as one
            // identifier.
            sel.CommandText = $"SELECT * FROM \"{tabela.Replace("\"", "\"\"")}\"";
            using var rd = sel.ExecuteReader();
            // A column the table lacks reads as null, as does a NULL value, so S gives "" and the
            // date and photo fields stay empty.
            object? V(string col)
            {
                if (!cols.Contains(col)) return null;
                var v = rd[rd.GetOrdinal(col)];
                return v is DBNull ? null : v;
            }
            string S(string col) => Convert.ToString(V(col), CultureInfo.InvariantCulture)?.Trim() ?? "";
            while (rd.Read())
            {
                var p = new Person
                {
                    Id = int.TryParse(S("CODIGO"), out var id) && id > 0 ? id : 0,
                    Nome = S("NOME"), PrimeiroNome = S("PRIMEIRO_NOME"), CargoFuncao = S("CARGO_FUNCAO"),
                    Setor = S("SETOR"), Cpf = S("CPF"), Rg = S("RG"), Pai = S("PAI"), Mae = S("MAE"),
                    CodBarra = S("CODBARRA"),
                    DataAdmissao = DataAntiga(V("DATA_ADMISSAO")), DataNasc = DataAntiga(V("DATA_NASC")),
                    Validade = DataAntiga(V("VALIDADE")), Foto = V("FOTO") as byte[]
                };
                // An empty or missing IMPRIME keeps the default true. Any other text is true only
                // if ExcelImport.Sim lists it, ignoring case.
                if (S("IMPRIME") != "") p.Imprime = ExcelImport.Sim.Contains(S("IMPRIME"), StringComparer.OrdinalIgnoreCase);
                pessoas.Add(p);
            }
        }
        // Rows are written only after the read-only connection is closed, and each Upsert opens
        // its own connection. The count returned includes both updated and inserted rows.
        foreach (var p in pessoas) Upsert(p);
        return pessoas.Count;
    }

    /// <summary>Datas do banco antigo: texto dd/mm/aaaa ou aaaa-mm-dd; o resto fica vazio.</summary>
    private static DateTime? DataAntiga(object? v)
    {
        // A DateTime value keeps only its date part. Text is tried in each format: "14/05/1990"
        // and "5/3/2020" parse day first, and "1990-05-14 08:00:00" drops the time. Anything else,
        // such as a bare number, gives null.
        if (v is DateTime d) return d.Date;
        var s = Convert.ToString(v, CultureInfo.InvariantCulture)?.Trim();
        if (string.IsNullOrEmpty(s)) return null;
        string[] fmts = ["dd/MM/yyyy", "d/M/yyyy", "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm:ss"];
        return DateTime.TryParseExact(s, fmts, CultureInfo.InvariantCulture, DateTimeStyles.None, out var r) ? r.Date : null;
    }
}
