/*
 * Keeps a fixed per-user folder under LocalApplicationData with paths for the database, the .wcm
 * JSON templates, images and output. Init must run before the other members: it creates the
 * folders, copies the bundled Fundos and Logos images into Imagens without overwriting, and writes
 * the built-in templates only when no .wcm file exists. Each template is loaded, saved and deleted
 * through the FilePath it carries: LoadTemplates sets it from the file read, and Save picks a
 * unique new path when it is empty.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using WCracha.Models;

namespace WCracha.Services;

/// <summary>
/// Pastas de trabalho do programa (%LOCALAPPDATA%\WCracha) e gestão dos modelos e imagens.
/// Na primeira execução, copia os modelos originais e os fundos de exemplo que vêm junto no pacote.
/// </summary>
public static class Storage
{
    /// <summary>
    /// Root also holds licenca.json, written by Licenca.
    /// </summary>
    public static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WCracha");

    public static string DbPath => Path.Combine(Root, "wcracha.db");
    public static string ModelosDir => Path.Combine(Root, "Modelos");
    public static string ImagensDir => Path.Combine(Root, "Imagens");
    public static string SaidaDir => Path.Combine(Root, "Saida");

    /// <summary>
    /// Bundled files come from a Modelos folder beside the executable, not from the user's Modelos
    /// folder.
    /// </summary>
    private static string Bundled => Path.Combine(AppContext.BaseDirectory, "Modelos");

    /// <summary>
    /// Compared with the lowercased extension, so ".PNG" matches too.
    /// </summary>
    private static readonly string[] Exts = [".png", ".jpg", ".jpeg", ".bmp", ".webp"];

    /// <summary>Cria as pastas e, se estiverem vazias, instala modelo e fundos embutidos no pacote.</summary>
    public static void Init()
    {
        Directory.CreateDirectory(ModelosDir);
        Directory.CreateDirectory(ImagensDir);
        Directory.CreateDirectory(SaidaDir);

        foreach (var sub in new[] { "Fundos", "Logos" })
        {
            var src = Path.Combine(Bundled, sub);
            if (!Directory.Exists(src)) continue;
            foreach (var f in Directory.GetFiles(src))
            {
                var dst = Path.Combine(ImagensDir, Path.GetFileName(f));
                // Runs on every start but copies only missing files, so a user's file with the
                // same name is kept.
                if (!File.Exists(dst)) File.Copy(f, dst);
            }
        }
        // Seeds templates only when the folder has none; removing every template brings the
        // built-in ones back on the next start.
        if (!Directory.EnumerateFiles(ModelosDir, "*.wcm").Any())
        {
            foreach (var t in BuiltInTemplates.All()) Save(t);
        }
    }

    public static string ImagePath(string name) => Path.Combine(ImagensDir, name);

    /// <summary>
    /// The prefix match ignores case, and names are sorted with default string ordering.
    /// </summary>
    public static List<string> ListImages(string prefix = null) =>
        Directory.EnumerateFiles(ImagensDir)
            .Where(f => Exts.Contains(Path.GetExtension(f).ToLowerInvariant()))
            .Select(Path.GetFileName)
            .Where(n => prefix == null || n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .OrderBy(n => n)
            .ToList();

    /// <summary>Copia uma imagem externa para a pasta de trabalho; devolve o nome (único) do arquivo.</summary>
    public static string ImportImage(string path)
    {
        var nome = Path.GetFileName(path);
        var dest = Path.Combine(ImagensDir, nome);
        int i = 1;
        // mesmo nome com tamanho diferente -> renomeia
        while (File.Exists(dest) && new FileInfo(dest).Length != new FileInfo(path).Length)
            dest = Path.Combine(ImagensDir, $"{Path.GetFileNameWithoutExtension(nome)}_{i++}{Path.GetExtension(nome)}");
        if (!File.Exists(dest)) File.Copy(path, dest);
        return Path.GetFileName(dest);
    }

    public static List<BadgeTemplate> LoadTemplates()
    {
        var list = new List<BadgeTemplate>();
        foreach (var f in Directory.EnumerateFiles(ModelosDir, "*.wcm").OrderBy(x => x))
        {
            try
            {
                var t = JsonSerializer.Deserialize<BadgeTemplate>(File.ReadAllText(f), Json.Options);
                // FilePath is set from the file actually read, so Save overwrites it and Delete
                // removes it.
                if (t != null) { t.FilePath = f; list.Add(t); }
            }
            catch { /* arquivo inválido — ignora */ }
        }
        return list;
    }

    public static void Save(BadgeTemplate t)
    {
        if (string.IsNullOrEmpty(t.FilePath))
        {
            // Example: the name "A/B" becomes "A_B.wcm"; if that is taken, "A_B (2).wcm", then
            // "(3)".
            var safe = string.Concat(t.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            var dest = Path.Combine(ModelosDir, safe + ".wcm");
            int i = 2;
            while (File.Exists(dest)) dest = Path.Combine(ModelosDir, $"{safe} ({i++}).wcm");
            t.FilePath = dest;
        }
        // A template that already has a FilePath is overwritten in place.
        File.WriteAllText(t.FilePath, JsonSerializer.Serialize(t, Json.Options));
    }

    public static void Delete(BadgeTemplate t)
    {
        // A missing file is ignored, as is a template with no FilePath, since File.Exists returns
        // false for null.
        if (File.Exists(t.FilePath)) File.Delete(t.FilePath);
    }
}
