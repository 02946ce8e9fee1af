/*
 * Renders badges off screen with the same BadgeRenderer.Draw the preview uses, on an Avalonia
 * RenderTargetBitmap at dpi / 25.4 pixels per millimetre, and writes them as PNG, as PDF pages
 * (SkiaSharp's PDF writer, one card picture placed at its size in millimetres) or hands them to
 * CardPrinter as System.Drawing bitmaps. Avalonia must be set up first (the app, or
 * SetupWithoutStarting in the command-line modes). Open and TryPrint pass a written file on to the
 * system's default application or printer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Media.Imaging;
using SkiaSharp;
using WCracha.Models;
using WCracha.Rendering;

namespace WCracha.Services;

/// <summary>Como os crachás são dispostos nas páginas do PDF.</summary>
public enum PrintLayout
{
    /// <summary>Uma página do tamanho do cartão por face (impressora de cartão PVC).</summary>
    PvcCard,
    /// <summary>Vários cartões por folha A4, com marcas de corte; versos na página seguinte.</summary>
    SheetA4
}

/// <summary>Exportação dos crachás (PNG, PDF, bitmaps para impressão).</summary>
public static class Exporter
{
    const double A4W = 210, A4H = 297, Margin = 10, Gap = 6;
    const float PtPerMm = 72f / 25.4f;

    /// <summary>
    /// The card at dpi: 54 mm at 300 dpi is 638 px. No design marks and no rounded corners,
    /// since this is what gets printed.
    /// </summary>
    static RenderTargetBitmap Render(BadgeTemplate t, bool back, Person? person, int dpi)
    {
        double s = dpi / 25.4;
        var rtb = new RenderTargetBitmap(new PixelSize(Math.Max(1, (int)Math.Round(t.WidthMm * s)), Math.Max(1, (int)Math.Round(t.HeightMm * s))));
        using (var ctx = rtb.CreateDrawingContext())
            BadgeRenderer.Draw(ctx, t, back, person, s);
        return rtb;
    }

    static byte[] RenderPng(BadgeTemplate t, bool back, Person? person, int dpi)
    {
        using var rtb = Render(t, back, person, dpi);
        var ms = new MemoryStream();
        rtb.Save(ms);
        return ms.ToArray();
    }

    public static void SavePng(BadgeTemplate t, bool back, Person? person, string path, int dpi = 300)
    {
        using var rtb = Render(t, back, person, dpi);
        rtb.Save(path);
    }

    /// <summary>Crachá como System.Drawing.Bitmap para a CardPrinter.</summary>
    public static System.Drawing.Bitmap RenderDrawing(BadgeTemplate t, bool back, Person? person, int dpi)
    {
        // GDI+ keeps reading the stream it decoded from, so the result is a copy that owns its
        // pixels.
        using var src = new System.Drawing.Bitmap(new MemoryStream(RenderPng(t, back, person, dpi)));
        var bmp = new System.Drawing.Bitmap(src);
        bmp.SetResolution(dpi, dpi);
        return bmp;
    }

    /// <summary>
    /// PvcCard: one card-sized page per face, the back right after its front when withBack and
    /// the template has one. SheetA4: as many cards as fit on each A4 page, with cut marks when
    /// marks is set; each page of fronts is followed by a page of backs in mirrored column order,
    /// so that a two-sided print flipped on the long edge puts each back behind its front.
    /// </summary>
    public static void SavePdf(BadgeTemplate t, IReadOnlyList<Person> people, string path, PrintLayout layout, bool withBack, bool marks, int dpi = 300)
    {
        bool back = withBack && t.HasBack;
        using var stream = new SKFileWStream(path);
        using var doc = SKDocument.CreatePdf(stream, new SKDocumentPdfMetadata { Title = t.Name, Creator = "WCracha", RasterDpi = dpi });
        if (layout == PrintLayout.PvcCard)
        {
            foreach (var p in people)
            {
                Page(doc, t.WidthMm, t.HeightMm, [(RenderPng(t, false, p, dpi), 0, 0)], t, false);
                if (back) Page(doc, t.WidthMm, t.HeightMm, [(RenderPng(t, true, p, dpi), 0, 0)], t, false);
            }
        }
        else
        {
            // Grid centred on the page, so mirrored columns fall on the same places.
            int cols = Math.Max(1, (int)((A4W - 2 * Margin + Gap) / (t.WidthMm + Gap)));
            int rows = Math.Max(1, (int)((A4H - 2 * Margin + Gap) / (t.HeightMm + Gap)));
            double left = (A4W - (cols * (t.WidthMm + Gap) - Gap)) / 2, top = (A4H - (rows * (t.HeightMm + Gap) - Gap)) / 2;
            for (int first = 0; first < people.Count; first += cols * rows)
            {
                var fronts = new List<(byte[], double, double)>();
                var backs = new List<(byte[], double, double)>();
                for (int i = first; i < Math.Min(people.Count, first + cols * rows); i++)
                {
                    int c = (i - first) % cols, r = (i - first) / cols;
                    double y = top + r * (t.HeightMm + Gap);
                    fronts.Add((RenderPng(t, false, people[i], dpi), left + c * (t.WidthMm + Gap), y));
                    if (back) backs.Add((RenderPng(t, true, people[i], dpi), left + (cols - 1 - c) * (t.WidthMm + Gap), y));
                }
                Page(doc, A4W, A4H, fronts, t, marks);
                if (back) Page(doc, A4W, A4H, backs, t, marks);
            }
        }
        doc.Close();
    }

    /// <summary>One PDF page of w × h mm with the cards (PNG, left, top in mm) placed on it.</summary>
    static void Page(SKDocument doc, double w, double h, List<(byte[] png, double x, double y)> cards, BadgeTemplate t, bool marks)
    {
        var canvas = doc.BeginPage((float)(w * PtPerMm), (float)(h * PtPerMm));
        canvas.Scale(PtPerMm);
        using var pen = new SKPaint { Color = SKColors.Black, StrokeWidth = 0.2f, IsStroke = true, IsAntialias = true };
        foreach (var (png, x, y) in cards)
        {
            using var img = SKImage.FromEncodedData(png);
            var r = SKRect.Create((float)x, (float)y, (float)t.WidthMm, (float)t.HeightMm);
            canvas.DrawImage(img, r, new SKSamplingOptions(SKCubicResampler.Mitchell));
            if (!marks) continue;
            // Marcas de corte: 3 mm em cada canto, 1 mm afastadas do cartão, no alinhamento das bordas.
            foreach (var cx in new[] { r.Left, r.Right })
                foreach (var (cy, d) in new[] { (r.Top, -1f), (r.Bottom, 1f) })
                {
                    canvas.DrawLine(cx, cy + d, cx, cy + 4 * d, pen);
                    float dx = cx == r.Left ? -1 : 1;
                    canvas.DrawLine(cx + dx, cy, cx + 4 * dx, cy, pen);
                }
        }
        doc.EndPage();
    }

    /// <summary>Abre o arquivo com o programa padrão do sistema.</summary>
    public static void Open(string path) =>
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

    /// <summary>Envia o PDF para a impressora padrão; false se não foi possível.</summary>
    public static bool TryPrint(string path)
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "print" }) != null;
            using var lp = Process.Start(new ProcessStartInfo("lp", ["--", path]) { RedirectStandardOutput = true, RedirectStandardError = true });
            if (lp == null) return false;
            lp.WaitForExit(15000);
            return lp.HasExited && lp.ExitCode == 0;
        }
        catch (Exception) { return false; }
    }
}
