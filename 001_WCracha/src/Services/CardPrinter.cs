/*
 * Lists installed printers with the ones whose names look like card printers first. It prints a
 * list of ready-rendered badge bitmaps, one bitmap per page, applying orientation, scale, offsets,
 * copies and duplex from a PrinterConfig. Print picks or creates a card-sized paper, then a
 * PrintPage handler rotates each bitmap, scales it about its centre and places it in millimetres
 * against the printer's hard margins. PrinterConfig also calls IsCardPrinter to guess a default
 * orientation. A separate helper opens the driver's own properties dialog through winspool.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.RegularExpressions;

namespace WCracha.Services;

/// <summary>Impressão do crachá em impressoras de cartão (Zebra ZC300, Entrust SD260, Fargo, HID, Datacard…).</summary>
[SupportedOSPlatform("windows6.1")]
public static class CardPrinter
{
    private static readonly Regex CardRx = new(
        @"zebra|\bZC\d|ZXP|entrust|datacard|\bSD\d{3}|\bSP\d{2}|\bCD\d{3}|\bCR\d{3}|fargo|\bDTC|\bHDP|\bHID\b|evolis|primacy|zenius|elypso|magicard|\brio\b|enduro|tempo|matica|\bXID|\bpebble|\btattoo|card\s*printer|impressora de cart",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// The name is matched case-insensitively, anywhere in the string, against a fixed list of
    /// brand and model patterns; a match makes PrinterConfig default to LandscapeCw.
    /// </summary>
    public static bool IsCardPrinter(string name) => CardRx.IsMatch(name);

    /// <summary>
    /// OrderByDescending on a bool puts true first, so card printers come first and each group is
    /// then sorted by name.
    /// </summary>
    public static List<string> Printers()
    {
        // cartão primeiro, depois por nome
        return PrinterSettings.InstalledPrinters.Cast<string>()
            .OrderByDescending(IsCardPrinter)
            .ThenBy(n => n)
            .ToList();
    }

    public static string DefaultPrinter() => new PrinterSettings().PrinterName;

    // ------------------------------------------------------------------
    // Impressão do cartão
    // cfg.OffsetXmm/OffsetYmm  = desvio total do crachá na página (aplicado uma vez).
    // cfg.ScalePercent = escala do crachá em relação à área imprimível.
    // ------------------------------------------------------------------

    private static int Hin(double mm) => (int)Math.Round(mm / 25.4 * 100);

    public static void Print(IList<Bitmap> pages, double widthMm, double heightMm, PrinterConfig cfg, string jobName)
    {
        // An empty list returns before the printer is checked, so a missing printer raises no
        // error in that case.
        if (pages.Count == 0) return;

        // Copies below 1 are raised to 1 before the cast to short. PrinterName is set first so
        // that IsValid checks that printer.
        var ps = new PrinterSettings { PrinterName = cfg.Printer, Copies = (short)Math.Max(1, cfg.Copies) };
        if (!ps.IsValid) throw new InvalidOperationException($"Impressora “{cfg.Printer}” não encontrada ou indisponível.");

        // Only the two landscape values turn the page; Portrait180 stays portrait and is handled
        // by rotating the bitmap.
        bool landscape = cfg.Orientation is CardOrientation.LandscapeCw or CardOrientation.LandscapeCcw;

        // Escolhe o papel do tamanho do cartão (em qualquer orientação) ou com nome de cartão;
        // se nenhum existir, cria um papel CR80.
        int w = Hin(widthMm), h = Hin(heightMm);
        // Sizes are compared in hundredths of an inch with a tolerance of 6, in either
        // orientation. For a 54 x 85.6 card, Hin gives 213 x 337, so a 212 x 338 paper matches.
        // The first paper in driver order that passes either size test or has a card-like name is
        // taken.
        PaperSize? card = ps.PaperSizes.Cast<PaperSize>().FirstOrDefault(p =>
            (Math.Abs(p.Width - w) <= 6 && Math.Abs(p.Height - h) <= 6) ||
            (Math.Abs(p.Width - h) <= 6 && Math.Abs(p.Height - w) <= 6) ||
            Regex.IsMatch(p.PaperName, @"CR-?80|CR-?79|\bcard\b|cart[aã]o", RegexOptions.IgnoreCase));
        // The fallback paper takes the card's portrait size w x h; turning it is left to the
        // Landscape flag.
        card ??= new PaperSize("CR80", w, h);
        // Fora do Windows (CUPS) a página deitada já sai deitada e ainda pede "landscape" ao CUPS,
        // que gira de novo a partir da 2ª página: lá usa o papel deitado, sem o flag.
        bool turn = landscape && !OperatingSystem.IsWindows();
        if (turn) card = new PaperSize(card.PaperName, card.Height, card.Width);

        // StandardPrintController prints without a status dialog. Zero margins leave placement
        // entirely to the offsets computed in the page handler.
        var doc = new PrintDocument
        {
            PrinterSettings = ps, DocumentName = jobName, PrintController = new StandardPrintController(),
            DefaultPageSettings = { PaperSize = card, Landscape = landscape && !turn, Margins = new Margins(0, 0, 0, 0) }
        };
        // ps is the same object the document holds, so setting Duplex after construction still
        // applies; without driver duplex support the setting is skipped.
        if (cfg.Duplex && ps.CanDuplex) ps.Duplex = Duplex.Vertical;

        int idx = 0;
        doc.PrintPage += (_, e) =>
        {
            // The page is cloned so that rotating it leaves the caller's bitmap unchanged. The
            // clone is disposed after drawing, and idx advances once per page.
            using var img = (Bitmap)pages[idx++].Clone();
            switch (cfg.Orientation)
            {
                case CardOrientation.LandscapeCw: img.RotateFlip(RotateFlipType.Rotate90FlipNone); break;
                case CardOrientation.LandscapeCcw: img.RotateFlip(RotateFlipType.Rotate270FlipNone); break;
                case CardOrientation.Portrait180: img.RotateFlip(RotateFlipType.Rotate180FlipNone); break;
            }
            // After rotation the image's width and height swap in landscape, so the target area
            // swaps too: 54 x 85.6 becomes 85.6 x 54.
            double caW = landscape ? heightMm : widthMm, caH = landscape ? widthMm : heightMm;
            double k = cfg.ScalePercent / 100.0;
            double dw = caW * k, dh = caH * k;

            // Hard margins come in hundredths of an inch and are converted to millimetres to match
            // PageUnit; for example, 10 becomes 2.54 mm.
            double hmx = e.PageSettings.HardMarginX / 100.0 * 25.4;
            double hmy = e.PageSettings.HardMarginY / 100.0 * 25.4;
            var g = e.Graphics;
            g.PageUnit = GraphicsUnit.Millimeter;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;

            // Compensa a margem física da impressora, aplica o deslocamento configurado
            // e mantém o crachá centralizado quando a escala é diferente de 100%.
            float dx = (float)(-hmx + cfg.OffsetXmm - (dw - caW) / 2.0);
            // The image starts at minus the hard margin because the graphics origin sits at the
            // corner of the printable area, and half of the scale excess is subtracted to keep it
            // centred. Example: landscape at 102 % with zero offsets and margins gives dw 87.312,
            // dx -0.856, dh 55.08 and dy -0.54.
            float dy = (float)(-hmy + cfg.OffsetYmm - (dh - caH) / 2.0);
            g.DrawImage(img, new RectangleF(dx, dy, (float)dw, (float)dh));

            // The handler runs again while pages remain, so each bitmap becomes one page in list
            // order.
            e.HasMorePages = idx < pages.Count;
        };
        doc.Print();
    }

    // ------------------------------------------------------------------
    // Janela de propriedades do driver da impressora (ajustes e calibração
    // fornecidos pelo fabricante).
    // ------------------------------------------------------------------

    [DllImport("winspool.drv", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool OpenPrinter(string name, out nint h, nint defaults);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool ClosePrinter(nint h);
    [DllImport("winspool.drv", SetLastError = true)] private static extern bool PrinterProperties(nint hwnd, nint hPrinter);

    /// <summary>Abre a janela de propriedades/calibração da impressora.</summary>
    public static bool OpenDriverProperties(string printer, nint ownerHwnd)
    {
        // Returns false without showing anything when the printer cannot be opened. Otherwise the
        // handle is closed in finally once the dialog call returns.
        if (!OpenPrinter(printer, out nint h, nint.Zero)) return false;
        try { return PrinterProperties(ownerHwnd, h); }
        finally { ClosePrinter(h); }
    }
}
