/*
 * Exercises the persistence services against the real application folders. These cover the licence
 * file, the template and image folders managed by Storage, per-printer settings and the people
 * database. The static constructor initialises Storage and Db before any case in the class runs.
 * Several cases delete or rewrite shared files such as licenca.json and impressao.json. Each
 * removes the records and files it created.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Data.Sqlite;
using WCracha.Models;
using WCracha.Services;
using Xunit;

namespace WCracha.Tests;

// Licença, pastas e modelos (Storage), configuração de impressora e banco de pessoas.
public class ServicosTests
{
    /// <summary>
    /// Where Licenca keeps its token and the last date it has seen.
    /// </summary>
    static string LicArq => Path.Combine(Storage.Root, "licenca.json");

    static ServicosTests() { Storage.Init(); Db.Init(); }

    // Grava no licenca.json o registro que o próprio programa escreveu, com outra data vista.
    internal static void DataVista(DateTime d)
    {
        Licenca.Carregar();
        var j = JsonNode.Parse(File.ReadAllText(LicArq))!;
        j["UltimaDataVista"] = d;
        File.WriteAllText(LicArq, j.ToJsonString());
        Licenca.Carregar();
    }

    [Fact]
    public void Licenca_recusa_texto_e_assinatura_falsa_e_guarda_a_maior_data()
    {
        // With no saved file, loading falls back to the built-in licence and writes it out, which
        // the token read below relies on.
        File.Delete(LicArq);
        Licenca.Carregar();
        Assert.True(Licenca.Valida);
        var token = JsonNode.Parse(File.ReadAllText(LicArq))!["Token"]!.GetValue<string>();
        Assert.Null(Licenca.Verificar("isto não é licença").info);
        // um caractere trocado no conteúdo: a assinatura não confere mais
        var falso = token[..5] + (token[5] == 'A' ? 'B' : 'A') + token[6..];
        var (info, erro) = Licenca.Verificar(falso);
        Assert.Null(info);
        Assert.Contains("assinatura", erro);
        // Aplicar com lixo recusa e mantém a licença em vigor
        var (ok, msg) = Licenca.Aplicar("lixo.lixo");
        Assert.False(ok);
        Assert.False(string.IsNullOrEmpty(msg));
        Assert.True(Licenca.Valida);
        Assert.Equal(token, JsonNode.Parse(File.ReadAllText(LicArq))!["Token"]!.GetValue<string>());
        // uma licença autêntica colada (com espaços em volta) é aceita e gravada aparada
        Assert.True(Licenca.Aplicar("  " + token + "\n").ok);
        Assert.Equal(token, JsonNode.Parse(File.ReadAllText(LicArq))!["Token"]!.GetValue<string>());

        // licença salva corrompida volta à embutida
        File.WriteAllText(LicArq, JsonSerializer.Serialize(new { Token = "corrompido", UltimaDataVista = DateTime.Today }));
        Licenca.Carregar();
        Assert.True(Licenca.Valida);

        // uma data vista depois da validade faz vencer, e não volta atrás
        DataVista(new DateTime(2031, 1, 1));
        Assert.False(Licenca.Valida);
        Assert.True(Licenca.DiasRestantes < 0);
        // Registering the current date must not lower the stored seen date. The highest date is
        // kept, so the licence stays expired.
        Licenca.RegistrarData();
        Licenca.Carregar();
        Assert.Equal(new DateTime(2031, 1, 1), JsonNode.Parse(File.ReadAllText(LicArq))!["UltimaDataVista"]!.GetValue<DateTime>());
        Assert.False(Licenca.Valida);
        // Removing the file and reloading brings back the built-in licence for the other cases.
        File.Delete(LicArq);
        Licenca.Carregar();
    }

    [Fact]
    public void Storage_semeia_modelos_uma_vez_e_de_novo_quando_todos_somem()
    {
        // Emptying the models folder makes Init seed every built-in template.
        foreach (var f in Directory.GetFiles(Storage.ModelosDir)) File.Delete(f);
        Storage.Init();
        var n = BuiltInTemplates.All().Count;
        var lista = Storage.LoadTemplates();
        Assert.Equal(n, lista.Count);
        Storage.Delete(lista[0]);
        Storage.Init(); // ainda há modelos: não semeia
        Assert.Equal(n - 1, Storage.LoadTemplates().Count);
        foreach (var t in Storage.LoadTemplates()) Storage.Delete(t);
        // With every template deleted, Init seeds the full set again.
        Storage.Init();
        Assert.Equal(n, Storage.LoadTemplates().Count);
    }

    [Fact]
    public void Storage_Save_da_nomes_unicos_e_o_modelo_volta_igual()
    {
        // The slash becomes an underscore in the file name. A second template with the same name
        // gets a (2) suffix.
        var a = new BadgeTemplate { Name = "A/B" };
        a.Front.Elements.Add(new BadgeElement { Kind = ElementKind.Photo, Shape = PhotoShape.Circle, X = 1.5, Rotation = 30 });
        a.HasBack = true;
        var b = new BadgeTemplate { Name = "A/B" };
        Storage.Save(a); Storage.Save(b);
        Assert.Equal("A_B.wcm", Path.GetFileName(a.FilePath));
        Assert.Equal("A_B (2).wcm", Path.GetFileName(b.FilePath));
        var lido = Storage.LoadTemplates().Single(t => t.FilePath == a.FilePath);
        // Serialising both with the shared options compares every stored property, including the
        // element's photo shape, offset and rotation.
        Assert.Equal(JsonSerializer.Serialize(a, Json.Options), JsonSerializer.Serialize(lido, Json.Options));
        Storage.Delete(a); Storage.Delete(b);
    }

    [Fact]
    public void Storage_ImportImage_renomeia_so_quando_o_tamanho_difere()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var f = Path.Combine(dir, "marca.png");
        File.WriteAllBytes(f, new byte[10]);
        // Returns the stored name under which Storage.ImagePath finds the imported copy.
        var n1 = Storage.ImportImage(f);
        Assert.Equal(n1, Storage.ImportImage(f)); // mesmo arquivo: reaproveita
        // Same file name but a different length: the earlier import is kept, and the new one gets
        // a name with the marca_ prefix.
        File.WriteAllBytes(f, new byte[20]);
        var n2 = Storage.ImportImage(f);
        Assert.NotEqual(n1, n2);
        Assert.StartsWith("marca_", n2);
        File.Delete(Storage.ImagePath(n1)); File.Delete(Storage.ImagePath(n2));
    }

    [Fact]
    public void PrinterConfig_adivinha_orientacao_e_guarda_por_impressora()
    {
        // With no saved settings, the orientation is guessed from the printer name.
        File.Delete(Path.Combine(Storage.Root, "impressao.json"));
        Assert.Equal(CardOrientation.LandscapeCw, PrinterConfig.For("Zebra ZC300").Orientation);
        Assert.Equal(CardOrientation.Portrait, PrinterConfig.For("HP LaserJet").Orientation);
        var c = PrinterConfig.For("Evolis Primacy");
        c.OffsetXmm = 1.5; c.Copies = 3; c.Orientation = CardOrientation.Portrait180;
        c.Save();
        // Saving a second printer must not overwrite the first, since settings are kept per
        // printer name.
        var d = PrinterConfig.For("HP LaserJet"); d.ScalePercent = 97; d.Save();
        var lida = PrinterConfig.For("Evolis Primacy");
        Assert.Equal((1.5, 3, CardOrientation.Portrait180), (lida.OffsetXmm, lida.Copies, lida.Orientation));
        Assert.Equal(97, PrinterConfig.For("HP LaserJet").ScalePercent);
    }

    [Fact]
    public void Db_grava_lista_e_exclui()
    {
        var p = Person.Exemplo();
        // Id 0 makes Save insert and assign a new Id. A null Validade and a 3-byte photo exercise
        // the nullable and blob round trips.
        p.Id = 0; p.Foto = [1, 2, 3]; p.Validade = null;
        Db.Save(p);
        Assert.True(p.Id > 0);
        // The new record is expected last in the list.
        var lido = Db.List().Last();
        Assert.Equal((p.Id, p.Nome, p.DataNasc, (DateTime?)null, 3), (lido.Id, lido.Nome, lido.DataNasc, lido.Validade, lido.Foto!.Length));
        // Saving with the assigned Id updates the same row.
        p.Nome = "Outro Nome"; Db.Save(p);
        Assert.Equal("Outro Nome", Db.List().Single(x => x.Id == p.Id).Nome);
        Db.Delete(p.Id);
        Assert.False(Db.Exists(p.Id));
    }

    [Fact]
    public void Db_Upsert_mantem_o_codigo_e_conta_existentes()
    {
        var p = new Person { Id = 987654, Nome = "Código Fixo" };
        // Upsert returns false when the Id is not yet stored, and it inserts under the given code
        // instead of a new one.
        Assert.False(Db.Upsert(p));
        Assert.Equal(987654, p.Id);
        p.Setor = "TI";
        // The second call finds the code, updates the row and returns true.
        Assert.True(Db.Upsert(p));
        Assert.Equal("TI", Db.List().Single(x => x.Id == 987654).Setor);
        var novo = new Person { Nome = "Sem código" };
        // With no code a new Id is assigned, and the record counts as new.
        Assert.False(Db.Upsert(novo));
        Assert.True(novo.Id > 0);
        Db.Delete(987654); Db.Delete(novo.Id);
    }

    [Fact]
    public void Db_ImportFrom_le_o_banco_antigo_e_atualiza_na_segunda_vez()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "BancoDeDados.db");
        // Pooling=false makes disposing the connection release the file, so ImportFrom can open it
        // right after.
        using (var c = new SqliteConnection($"Data Source={path};Pooling=false"))
        {
            c.Open();
            var cmd = c.CreateCommand();
            // A minimal legacy schema: an empty CONFIG table and two FUNCIONARIOS rows. One has a
            // day-first birth date, printing flag N and a 3-byte photo; the other has nulls.
            cmd.CommandText = "CREATE TABLE CONFIG (CHAVE TEXT); CREATE TABLE FUNCIONARIOS (CODIGO INTEGER, NOME TEXT, SETOR TEXT, DATA_NASC TEXT, IMPRIME TEXT, FOTO BLOB);" +
                "INSERT INTO FUNCIONARIOS VALUES (555001, 'Ana Antiga', 'RH', '01/02/1980', 'N', x'FFD8FF');" +
                "INSERT INTO FUNCIONARIOS VALUES (555002, 'Beto Antigo', 'TI', NULL, 'S', NULL);";
            cmd.ExecuteNonQuery();
        }
        Assert.Equal(2, Db.ImportFrom(path));
        // Importing the same file again updates the same two codes instead of adding rows.
        Assert.Equal(2, Db.ImportFrom(path));
        var ana = Db.List().Where(p => p.Nome == "Ana Antiga").ToList();
        Assert.Single(ana);
        // The day-first date text becomes day 1 of month 2, and flag N maps to Imprime false.
        Assert.Equal((555001, "RH", new DateTime(1980, 2, 1), false, 3), (ana[0].Id, ana[0].Setor, ana[0].DataNasc!.Value, ana[0].Imprime, ana[0].Foto!.Length));
        Db.Delete(555001); Db.Delete(555002);

        var lixo = Path.Combine(Path.GetDirectoryName(path)!, "lixo.db");
        File.WriteAllText(lixo, "isto não é um banco SQLite, apenas texto qualquer para o teste.");
        // A file that is not SQLite makes ImportFrom throw instead of returning a count.
        Assert.ThrowsAny<Exception>(() => Db.ImportFrom(lixo));
    }
}
