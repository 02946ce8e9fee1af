/*
 * Checks CardPrinter against the local printing system: card-printer detection by name, queue
 * listing, printing and driver properties. The print test needs a Zebra_ZC300 queue served by
 * cups-pdf writing into the folder named by WCRACHA_PDF_OUT, plus pdftoppm to rasterise the
 * result. It sends three portrait bitmaps and waits for a new PDF whose size stops changing. It
 * then checks that each page is landscape with the black top of the card on the right.
 */
#pragma warning disable CA1416 // System.Drawing com EnableUnixSupport (libgdiplus)
using System.Diagnostics;
using System.Drawing;
using WCracha.Services;
using Xunit;

namespace WCracha.Tests;

// Impressora de cartão: fila Zebra_ZC300 (cups-pdf, PDFs em $WCRACHA_PDF_OUT) e o substituto do winspool.
public class ImpressaoTests
{
    [Fact]
    public void IsCardPrinter_reconhece_modelos_de_cartao()
    {
        // Recognition goes by queue name alone; office printers and a PDF queue must not match.
        foreach (var n in new[] { "Datacard SD260", "HID FARGO DTC1250e", "Magicard Rio Pro 360", "Entrust Sigma DS2", "Zebra_ZC300" })
            Assert.True(CardPrinter.IsCardPrinter(n), n);
        foreach (var n in new[] { "Brother HL-L2350DW series", "EPSON L3150 (sala do Mario)", "Escritorio_PDF" })
            Assert.False(CardPrinter.IsCardPrinter(n), n);
    }

    [Fact]
    public void Printers_lista_a_fila_de_cartao_primeiro()
    {
        var l = CardPrinter.Printers();
        Assert.Equal("Zebra_ZC300", l[0]);
        Assert.Contains("Escritorio_PDF", l.Skip(1));
    }

    // Cada página deitada (90° horário) tem o topo do cartão, pintado de preto, à direita.
    [Fact]
    public void Print_gera_uma_pagina_deitada_por_bitmap()
    {
        // Fails instead of passing silently when the output folder is not configured.
        var dir = Environment.GetEnvironmentVariable("WCRACHA_PDF_OUT") ?? throw new Exception("hosts sem WCRACHA_PDF_OUT");
        // Files already present are remembered, so only the PDF from this job is picked.
        var antes = Directory.GetFiles(dir, "*.pdf").ToHashSet();
        var pages = Enumerable.Range(0, 3).Select(_ =>
        {
            // 213 x 337 px keeps the 54 x 85.6 mm card ratio. The top 168 rows, about half, are
            // painted black.
            var b = new Bitmap(213, 337);
            using var g = Graphics.FromImage(b);
            g.Clear(Color.White); g.FillRectangle(Brushes.Black, 0, 0, 213, 168);
            return b;
        }).ToList();
        // LandscapeCw asks for each card page turned 90° clockwise.
        CardPrinter.Print(pages, 54, 85.6, new PrinterConfig { Printer = "Zebra_ZC300", Orientation = CardOrientation.LandscapeCw }, "teste");
        foreach (var b in pages) b.Dispose();

        string? pdf = null;
        // Polls every 300 ms for up to 60 s and takes the newest file that was not there before.
        for (var sw = Stopwatch.StartNew(); pdf == null && sw.Elapsed.TotalSeconds < 60; Thread.Sleep(300))
            pdf = Directory.GetFiles(dir, "*.pdf").Where(f => !antes.Contains(f)).OrderBy(File.GetLastWriteTimeUtc).LastOrDefault();
        Assert.NotNull(pdf);
        // cups-pdf escreve o arquivo aos poucos: espera o tamanho parar.
        for (long t = -1; t != new FileInfo(pdf).Length; Thread.Sleep(500)) t = new FileInfo(pdf).Length;

        var pre = Path.Combine(Path.GetTempPath(), $"wcr-{Guid.NewGuid():N}");
        // 10 dpi grayscale is enough to compare the halves of each page and keeps the images tiny.
        // pdftoppm writes one numbered .pgm per page after the prefix.
        Process.Start("pdftoppm", ["-r", "10", "-gray", pdf, pre])!.WaitForExit();
        var pgms = Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(pre) + "-*.pgm").Order().ToList();
        Assert.Equal(3, pgms.Count);
        foreach (var f in pgms)
        {
            var s = File.ReadAllBytes(f);
            File.Delete(f);
            // P5, largura, altura, 255 e então um byte por pixel.
            var cab = System.Text.Encoding.ASCII.GetString(s, 0, 20).Split((char[])['\n', ' '], 5);
            // The pixels are the last w*h bytes, so the length of the header text need not be
            // measured.
            int w = int.Parse(cab[1]), h = int.Parse(cab[2]), ini = s.Length - w * h;
            Assert.True(w > h, f);
            double Media(int x0, int x1) => Enumerable.Range(0, h).SelectMany(y => Enumerable.Range(x0, x1 - x0).Select(x => (double)s[ini + y * w + x])).Average();
            // The columns around the middle are skipped so the black-white edge does not blur
            // either average. The right half must be dark (below 80) and the left half light
            // (above 170).
            Assert.True(Media(w / 2 + 1, w) < 80 && Media(0, w / 2 - 1) > 170, f);
        }
    }

    [Fact]
    public void OpenDriverProperties_so_abre_fila_conhecida()
    {
        Assert.True(CardPrinter.OpenDriverProperties("Zebra_ZC300", 0));
        Assert.False(CardPrinter.OpenDriverProperties("Fila_Que_Nao_Existe", 0));
    }
}
