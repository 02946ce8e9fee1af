/*
 * Keeps one set of print settings per printer name in a single JSON file that holds a dictionary
 * keyed by that name. For returns the stored record or a fresh default with a guessed orientation.
 * Save re-reads the file, merges the current record in and rewrites the whole file.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace WCracha.Services;

/// <summary>Configuração de como imprimir o crachá em uma determinada impressora. Persistida por nome de impressora.</summary>
public class PrinterConfig
{
    public string Printer { get; set; } = "";
    public CardOrientation Orientation { get; set; }
    /// <summary>Escala do crachá em % (corrige sangria/margem vazia da impressora).</summary>
    public double ScalePercent { get; set; } = 100;
    public double OffsetXmm { get; set; }
    public double OffsetYmm { get; set; }
    public bool Duplex { get; set; }
    public int Copies { get; set; } = 1;

    private static string PathCfg => Path.Combine(Storage.Root, "impressao.json");

    public static Dictionary<string, PrinterConfig> LoadAll()
    {
        // A missing, unreadable or malformed file, or a JSON null, yields an empty dictionary, so
        // callers start from defaults.
        try { return JsonSerializer.Deserialize<Dictionary<string, PrinterConfig>>(File.ReadAllText(PathCfg)) ?? new(); }
        catch { return new(); }
    }

    public static PrinterConfig For(string printer)
    {
        var all = LoadAll();
        if (all.TryGetValue(printer, out var c)) return c;
        // This default is not written to disk until Save is called on it.
        return new PrinterConfig { Printer = printer, Orientation = Guess(printer) };
    }

    public void Save()
    {
        var all = LoadAll();
        // Because records are keyed by Printer, saving replaces any earlier record for the same
        // name; write errors are not caught here.
        all[Printer] = this;
        File.WriteAllText(PathCfg, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
    }

    private static CardOrientation Guess(string name) =>
        CardPrinter.IsCardPrinter(name) ? CardOrientation.LandscapeCw : CardOrientation.Portrait;
}
