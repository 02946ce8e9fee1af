/*
 * Renders badge templates through BadgeRenderer and Exporter and checks the results from outside.
 * It covers placeholder filling, tolerance of bad input, barcodes decoded back with ZXing, text
 * kept inside its box, PDF page counts and sizes read from the raw file, and the print bitmap
 * size. Drawing cases run under AvaloniaFact, which hosts them on the Avalonia headless platform.
 * Helpers write exports to uniquely named temp files and delete them after reading.
 */
using System.Text.RegularExpressions;
using Avalonia.Headless.XUnit;
using SkiaSharp;
using WCracha.Models;
using WCracha.Rendering;
using WCracha.Services;
using Xunit;
using ZXing;

namespace WCracha.Tests;

// Desenho do crachá e exportação (PNG, PDF, bitmap de impressão).
public class RenderingTests
{
    static string Tmp(string ext) => Path.Combine(Path.GetTempPath(), $"wcr-{Guid.NewGuid():N}.{ext}");

    /// <summary>
    /// A default template whose front holds only the given elements.
    /// </summary>
    static BadgeTemplate Modelo(params BadgeElement[] els)
    {
        var t = new BadgeTemplate();
        t.Front.Elements.AddRange(els);
        return t;
    }

    /// <summary>
    /// Exports a PNG at the given dpi and decodes it; the file is removed even if decoding fails.
    /// </summary>
    static SKBitmap Png(BadgeTemplate t, Person p, int dpi = 300)
    {
        var f = Tmp("png");
        Exporter.SavePng(t, false, p, f, dpi);
        try { return SKBitmap.Decode(f); } finally { File.Delete(f); }
    }

    [Fact]
    public void Campos_seguem_as_regras_de_substituicao()
    {
        // Leading spaces in Nome are ignored when taking the first name. With CodBarra empty the
        // code falls back to Id 42, an empty Validade becomes empty text, and an unknown tag stays
        // as written.
        var p = new Person { Id = 42, Nome = "  Ana Maria Souza", DataNasc = new DateTime(1990, 5, 4) };
        Assert.Equal("Ana|42|42|04/05/1990||{XYZ}",
            BadgeRenderer.Fill("{PRIMEIRO_NOME}|{CODBARRA}|{ID}|{DATA_NASC}|{VALIDADE}|{XYZ}", p));
        // Explicit values take precedence over the derived ones.
        p.PrimeiroNome = "Aninha"; p.CodBarra = "789";
        Assert.Equal("Aninha 789", BadgeRenderer.Fill("{PRIMEIRO_NOME} {CODBARRA}", p));
    }

    [AvaloniaFact]
    public void Entradas_invalidas_nao_falham()
    {
        // A cor digitada pela metade e os bytes que não são imagem não lançam exceção.
        Assert.NotNull(BadgeRenderer.Brush("#12"));
        // Unreadable image bytes give null instead of an exception.
        Assert.Null(BadgeRenderer.LoadPhoto([1, 2, 3]));
        // Code 128 não tem "ç": o código não é desenhado, mas o resto do crachá sim.
        Assert.Null(BadgeRenderer.Encode(ElementKind.Barcode, "Ação"));
        using var bmp = Png(Modelo(new BadgeElement { Kind = ElementKind.Barcode, Text = "Ação", X = 5, Y = 5, W = 40, H = 10 }), new Person(), 100);
        // The sampled pixel must be background white, showing nothing was drawn for the rejected
        // barcode.
        Assert.Equal(new SKColor(255, 255, 255), bmp.GetPixel(bmp.Width / 2, bmp.Height / 8));
    }

    [AvaloniaFact]
    public void Codigo_de_barras_e_QR_sao_lidos_de_volta()
    {
        // CODBARRA vazio usa o Id; o QR leva texto acentuado (UTF-8).
        var p = new Person { Id = 4711, Nome = "José Conceição" };
        // Rendered at 200 dpi with a coloured barcode; the QR text carries accented characters.
        using var bmp = Png(Modelo(
            new BadgeElement { Kind = ElementKind.Barcode, Text = "{CODBARRA}", X = 9, Y = 8, W = 36, H = 10, Color = "#1F4E8C" },
            new BadgeElement { Kind = ElementKind.QrCode, Text = "{NOME}", X = 12, Y = 40, W = 30, H = 30 }), p, 200);
        // ZXing gets a plain RGB24 byte array, three bytes per pixel in row order.
        var px = bmp.Pixels.SelectMany(c => new[] { c.Red, c.Green, c.Blue }).ToArray();
        // TryHarder with DecodeMultiple finds both symbols in one image. Results are keyed by
        // format, so each format must be found only once.
        var lidos = new BarcodeReaderGeneric { Options = { TryHarder = true } }
            .DecodeMultiple(px, bmp.Width, bmp.Height, RGBLuminanceSource.BitmapFormat.RGB24)!
            .ToDictionary(r => r.BarcodeFormat, r => r.Text);
        Assert.Equal("4711", lidos[BarcodeFormat.CODE_128]);
        Assert.Equal("José Conceição", lidos[BarcodeFormat.QR_CODE]);
    }

    [AvaloniaFact]
    public void Texto_longo_encolhe_para_caber_na_caixa()
    {
        var el = new BadgeElement { Kind = ElementKind.Text, Text = "Bartolomeu Wenceslau", FontSize = 30, X = 17, Y = 30, W = 20, H = 8, Bold = true };
        using var bmp = Png(Modelo(el), new Person(), 100);
        // Pixels per millimetre at 100 dpi, about 3.94. The 17..37 mm by 30..38 mm box is about
        // 67..146 by 118..150 px, checked with 1 px of slack.
        double px = 100 / 25.4;
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
            {
                bool dentro = x >= el.X * px - 1 && x <= (el.X + el.W) * px + 1 && y >= el.Y * px - 1 && y <= (el.Y + el.H) * px + 1;
                // Outside the box the red channel must stay above 200, so dark ink from an
                // overflowing 30-point word would fail.
                if (!dentro) Assert.True(bmp.GetPixel(x, y).Red > 200, $"tinta fora da caixa em {x},{y}");
            }
        // The text must still be drawn inside the box.
        Assert.Contains(bmp.Pixels, c => c.Red < 100);
    }

    /// <summary>
    /// Exports the sample person repeated, then reads the PDF as Latin-1 so each byte maps to one
    /// character.
    /// </summary>
    static (int paginas, List<string> tamanhos) Pdf(BadgeTemplate t, int pessoas, PrintLayout layout, bool verso)
    {
        var f = Tmp("pdf");
        Exporter.SavePdf(t, Enumerable.Repeat(Person.Exemplo(), pessoas).ToList(), f, layout, verso, true, 72);
        var s = File.ReadAllText(f, System.Text.Encoding.Latin1);
        File.Delete(f);
        // MediaBox sizes are in points, and × 25.4 / 72 gives millimetres. A 54 x 85.6 mm card
        // therefore shows as 54x86 after rounding.
        var tam = Regex.Matches(s, @"/MediaBox \[0 0 ([\d.]+) ([\d.]+)\]")
            .Select(m => $"{Math.Round(double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) * 25.4 / 72)}x{Math.Round(double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) * 25.4 / 72)}").ToList();
        // The lookahead excludes /Type /Pages, the page tree node, counting only leaf pages.
        return (Regex.Matches(s, @"/Type /Page\b(?!s)").Count, tam);
    }

    [AvaloniaFact]
    public void PDF_tem_paginas_e_tamanho_conforme_o_layout()
    {
        var t = BuiltInTemplates.All()[0]; // com verso
        var pvc = Pdf(t, 3, PrintLayout.PvcCard, true);
        // Three people with front and back each give 6 pages.
        Assert.Equal(6, pvc.paginas);
        Assert.All(pvc.tamanhos, s => Assert.Equal("54x86", s));
        Assert.Equal(3, Pdf(t, 3, PrintLayout.PvcCard, false).paginas);
        // A4: 9 cartões de 54 × 85,6 mm por folha; 10 pessoas = 2 folhas de frente + 2 de verso.
        var a4 = Pdf(t, 10, PrintLayout.SheetA4, true);
        Assert.Equal(4, a4.paginas);
        Assert.All(a4.tamanhos, s => Assert.Equal("210x297", s));
        t.HasBack = false;
        // Without a back the verso flag adds nothing, leaving only the 2 front sheets.
        Assert.Equal(2, Pdf(t, 10, PrintLayout.SheetA4, true).paginas);
    }

    [AvaloniaFact]
    public void Bitmap_de_impressao_tem_o_tamanho_do_cartao_no_dpi()
    {
        using var b = Exporter.RenderDrawing(BuiltInTemplates.All()[0], true, null, 300);
        // 54 mm × 300 / 25.4 = 637.8, which rounds to 638; 85.6 mm gives 1011.0.
        Assert.Equal((638, 1011), (b.Width, b.Height));
    }
}
