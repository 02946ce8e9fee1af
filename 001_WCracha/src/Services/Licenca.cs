/*
 * Checks a two-part base64url licence token by verifying its ECDSA SHA-256 signature over the raw
 * payload bytes with the embedded public key, then reading the signed JSON fields. Carregar must
 * run first: it reads the saved record from licenca.json under Storage.Root, falls back to the
 * built-in token when nothing valid is saved, and rewrites the record. The static fields hold that
 * result, and Valida, DiasRestantes and Hoje read them. RegistrarData and Aplicar later write the
 * latest date seen, or a newly pasted token, to the same file.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WCracha.Services;

/// <summary>Informações do licenciado, lidas do payload do token.</summary>
public sealed record LicencaInfo(string Id, string Cliente, System.DateTime EmitidaEm, System.DateTime Validade,
    string Empresa, string Fone, string Email);

/// <summary>
/// Licenciamento do W-CRACHÁ: a licença é um token "payload.assinatura" em base64url, assinado
/// com a chave privada do autor (ECDSA P-256 / SHA-256). O app traz a chave pública e só verifica
/// a assinatura — não é possível gerar licença sem a chave privada. Sem licença salva, vale a
/// licença inicial embutida no build.
/// </summary>
public static class Licenca
{
    /// <summary>Chave pública (SubjectPublicKeyInfo, DER em base64) — público por natureza.</summary>
    private const string ChavePublica =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEHiymyC3/D5mPDWZWC7ROuS5pPoOoXhmhF5/dRdzysFnVI+OXoYzayCdK7dSKil80SLBE2FfzrePTccK+4rKC5Q==";

    /// <summary>Token embutido no build: licença inicial.</summary>
    private const string TokenInicial =
        "eyJ2IjoxLCJpZCI6IjQ4ZTFhYWNhOWI3MjRhZmVhYzI4YTI5OGUxNzEzYmIwIiwiY2xpZW50ZSI6Ikluc3RhbGFcdTAwRTdcdTAwRTNvIGluaWNpYWwiLCJlbWl0aWRvRW0iOiIyMDI2LTEyLTA3IiwidmFsaWRhZGUiOiIyMDI3LTEyLTA3IiwiYXV0b3IiOnsiZW1wcmVzYSI6IkZvdXIgRnJlaXJlcyBUZWNub2xvZ2lhIiwiZm9uZSI6IigxMSkgOTgzMTAtNDc1OCIsImVtYWlsIjoiY29udGF0b0A0ZnJlaXJlcy5jb20uYnIifX0"
      + ".MQlo9OjIzzhH-fN30_3adhKYD1BL3Jt22D-17q6bXjrigeWJsX7K1k-VflnHEA9rU9Ss5CAEJQNzpTrtWk_xKA";

    /// <summary>Produto do autor exibido na caixa da janela Licença.</summary>
    public const string Produto = "WCracha";

    /// <summary>Site do autor, exibido na caixa da janela Licença.</summary>
    public const string Site = "www.fornecedor.example";

    /// <summary>
    /// Persisted as JSON in licenca.json with default serializer options, so these property names
    /// are the keys in the file.
    /// </summary>
    private sealed class Registro
    {
        public string Token { get; set; } = "";

        /// <summary>Maior data de uso já vista — para expirar mesmo ao rebobinar o clock.</summary>
        public System.DateTime UltimaDataVista { get; set; } = System.DateTime.Today;
    }

    /// <summary>
    /// Null until Carregar or Aplicar gets a verified token; while null, Valida is false and
    /// DiasRestantes is -1.
    /// </summary>
    private static LicencaInfo _info;
    private static string _erro;
    /// <summary>
    /// Raised by Carregar and RegistrarData; Hoje takes the later of this and the system date.
    /// </summary>
    private static System.DateTime _ultimaData = System.DateTime.Today;

    private static string Arquivo => Path.Combine(Storage.Root, "licenca.json");

    /// <summary>Data atual, nunca anterior à última já vista — a licença vence pelo relógio mais avançado.</summary>
    public static System.DateTime Hoje => System.DateTime.Today > _ultimaData ? System.DateTime.Today : _ultimaData;

    /// <summary>
    /// Expiry is inclusive: with Validade on the 10th and Hoje on the 10th, the licence is still
    /// valid.
    /// </summary>
    public static bool Valida => _info != null && Hoje <= _info.Validade.Date;

    public static LicencaInfo Info => _info;

    public static string Erro => _erro;

    /// <summary>
    /// Example: Validade on the 12th and Hoje on the 10th gives 2, and the expiry day gives 0.
    /// Later days give negative values, so -1 appears both without a licence and one day after
    /// expiry.
    /// </summary>
    public static int DiasRestantes => _info == null ? -1 : (_info.Validade.Date - Hoje).Days;

    /// <summary>
    /// Keeps only major.minor and uses "6.0" when there is no entry assembly or version.
    /// </summary>
    public static string Versao => System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(2) ?? "6.0";

    private static byte[] DeB64(string s)
    {
        // Turns base64url back into standard base64 by swapping the URL-safe characters and
        // restoring the stripped '=' padding.
        s = s.Replace('-', '+').Replace('_', '/');
        // Example: length 22 gives (4 - 2) % 4 = 2 pad chars, making 24; length 24 gives (4 - 0) %
        // 4 = 0, adding none.
        return System.Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    /// <summary>Valida o token contra a chave pública. Retorna as informações ou o motivo do erro.</summary>
    public static (LicencaInfo info, string erro) Verificar(string token)
    {
        try
        {
            // A null token becomes empty and yields one part, so it gets the "not a licence"
            // message; exactly one dot is required.
            var partes = (token ?? "").Trim().Split('.');
            if (partes.Length != 2) return (null, "O texto informado não é uma licença.");
            var payloadBytes = DeB64(partes[0]);
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(System.Convert.FromBase64String(ChavePublica), out _);
            // The signature is checked over the decoded payload bytes before any JSON parsing, so
            // unsigned content is never read. VerifyData expects the fixed r||s signature format
            // by default.
            if (!ecdsa.VerifyData(payloadBytes, DeB64(partes[1]), HashAlgorithmName.SHA256))
                return (null, "Licença inválida: a assinatura não confere (o conteúdo foi alterado ou não foi emitido pelo autor).");
            using var doc = JsonDocument.Parse(payloadBytes);
            var raiz = doc.RootElement;
            // A genuine signature is not enough: payloads with a schema version other than 1 are
            // rejected.
            if (raiz.GetProperty("v").GetInt32() != 1) return (null, "Versão de licença não suportada.");
            var autor = raiz.GetProperty("autor");
            // A missing property throws KeyNotFoundException, a wrong value kind throws
            // InvalidOperationException, and a date not in yyyy-MM-dd throws FormatException; all
            // of these are caught below.
            var info = new LicencaInfo(
                raiz.GetProperty("id").GetString(),
                raiz.GetProperty("cliente").GetString(),
                System.DateTime.ParseExact(raiz.GetProperty("emitidoEm").GetString(), "yyyy-MM-dd", null),
                System.DateTime.ParseExact(raiz.GetProperty("validade").GetString(), "yyyy-MM-dd", null),
                autor.GetProperty("empresa").GetString(),
                autor.GetProperty("fone").GetString(),
                autor.GetProperty("email").GetString());
            return (info, null);
        }
        catch (System.Exception ex) when (ex is System.FormatException or System.Text.Json.JsonException
            or System.Collections.Generic.KeyNotFoundException or System.InvalidOperationException or CryptographicException)
        {
            return (null, "Licença inválida ou corrompida.");
        }
    }

    private static Registro Ler()
    {
        // A missing file or any read or parse failure yields null, which callers treat as nothing
        // saved.
        try { return File.Exists(Arquivo) ? JsonSerializer.Deserialize<Registro>(File.ReadAllText(Arquivo)) : null; }
        catch { return null; }
    }

    private static void Gravar(Registro r)
    {
        try { File.WriteAllText(Arquivo, JsonSerializer.Serialize(r)); }
        catch { /* pasta somente-leitura: a licença fica válida apenas nesta sessão */ }
    }

    /// <summary>Carrega a licença salva, ou instala a licença inicial embutida no build (se a salva estiver inválida).</summary>
    public static void Carregar()
    {
        // Uses the saved token if there is one, otherwise the built-in token.
        var salvo = Ler();
        (_info, _erro) = Verificar(salvo?.Token ?? TokenInicial);
        if (_info == null && salvo != null) // licença salva corrompida: volta à inicial
        {
            salvo = null;
            (_info, _erro) = Verificar(TokenInicial);
        }
        // A saved date later than today is kept, so a clock turned back still counts from it.
        // Example: saved the 20th, clock on the 15th gives _ultimaData the 20th.
        _ultimaData = salvo != null ? salvo.UltimaDataVista.Date : System.DateTime.Today;
        if (_ultimaData < System.DateTime.Today) _ultimaData = System.DateTime.Today;
        // Always rewrites the record, replacing a rejected saved token with the built-in one and
        // storing the resulting date.
        Gravar(new Registro { Token = salvo?.Token ?? TokenInicial, UltimaDataVista = _ultimaData });
    }

    /// <summary>Registra o dia corrente como a maior data vista.
    /// Tornar o calendário do cliente para trás não dá mais tempo de uso.</summary>
    public static void RegistrarData()
    {
        // A missing or unreadable file starts a fresh record carrying the built-in token.
        var salvo = Ler() ?? new Registro { Token = TokenInicial };
        // Hoje already includes _ultimaData, so the stored date only moves forward, and nothing is
        // written when it is current.
        if (salvo.UltimaDataVista.Date >= Hoje) return;
        salvo.UltimaDataVista = Hoje;
        _ultimaData = Hoje;
        Gravar(salvo);
    }

    /// <summary>Valida e, se ok, grava e ativa a licença a partir do texto colado.</summary>
    public static (bool ok, string mensagem) Aplicar(string token)
    {
        var (info, erro) = Verificar(token);
        if (info == null) return (false, erro ?? "Licença inválida.");
        // Stored trimmed, as Verificar parsed it, and dated with Hoje so the latest date seen
        // survives the token change.
        Gravar(new Registro { Token = token.Trim(), UltimaDataVista = Hoje });
        _info = info;
        _erro = null;
        // A genuine but expired licence is still activated and returned as ok; Valida will then be
        // false.
        return (true, Hoje <= info.Validade.Date
            ? $"Licença aplicada: válida até {info.Validade:dd/MM/yyyy}."
            : $"Licença aplicada, mas ela já está vencida desde {info.Validade:dd/MM/yyyy}.");
    }
}
