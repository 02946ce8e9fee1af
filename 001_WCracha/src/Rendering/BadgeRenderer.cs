/*
 * Draws one side of a badge template for a person with an Avalonia DrawingContext, in millimetres
 * times a scale in pixels per millimetre. BadgeView calls it on screen and Exporter calls it on an
 * off-screen RenderTargetBitmap, so exports show exactly what the preview shows. The background
 * colour and image come first, then each visible element in list order, rotated about its centre
 * and with its opacity. Texts and codes have their {CAMPO} placeholders filled from the person;
 * barcodes (Code 128) and QR codes are encoded with ZXing. Library images are cached by file name
 * until ClearImageCache; photos are decoded once per byte array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using WCracha.Models;
using WCracha.Services;
using ZXing;
using ZXing.Common;

namespace WCracha.Rendering;

/// <summary>Desenho do crachá (tela, PNG, PDF e impressão usam o mesmo código).</summary>
public static class BadgeRenderer
{
    /// <summary>Millimetres per typographic point (1 pt = 25,4/72 mm).</summary>
    const double MmPerPt = 25.4 / 72;

    /// <summary>
    /// Text that is not a colour yet (a half-typed "#12") gives a transparent brush instead of an
    /// exception, since the colour field calls this on every keystroke.
    /// </summary>
    public static IBrush Brush(string color) =>
        Color.TryParse(color, out var c) ? new SolidColorBrush(c) : Brushes.Transparent;

    static readonly ConditionalWeakTable<byte[], Bitmap> _photos = new();

    /// <summary>Foto da pessoa como imagem; null sem foto ou se os bytes não forem uma imagem.</summary>
    public static Bitmap? LoadPhoto(byte[]? foto)
    {
        if (foto == null || foto.Length == 0) return null;
        // Decoded once per array: Db and the photo buttons always set a new array, so an edited
        // photo is decoded again.
        if (_photos.TryGetValue(foto, out var b)) return b;
        try { b = new Bitmap(new MemoryStream(foto)); }
        catch { return null; }
        _photos.AddOrUpdate(foto, b);
        return b;
    }

    static readonly Dictionary<string, Bitmap?> _images = new();

    /// <summary>Imagem da biblioteca (Storage.ImagePath), guardada pelo nome; null se faltar.</summary>
    public static Bitmap? LoadImage(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        if (_images.TryGetValue(name, out var b)) return b;
        // A missing or unreadable file is remembered as null too, until the cache is cleared.
        try { b = new Bitmap(Storage.ImagePath(name)); } catch { b = null; }
        return _images[name] = b;
    }

    /// <summary>
    /// Bitmaps are only dropped, not disposed, because a frame already recorded for the screen
    /// may still use them.
    /// </summary>
    public static void ClearImageCache() => _images.Clear();

    // ---------- Campos ----------

    static readonly Regex FieldRx = new(@"\{([A-Z_]+)\}", RegexOptions.Compiled);

    /// <summary>
    /// Replaces each {CAMPO} with the person's field; unknown names are left as written. Empty
    /// PRIMEIRO_NOME uses the first word of Nome and empty CODBARRA uses the Id, as the form's
    /// hints say. Dates are dd/MM/yyyy, and a missing date gives "".
    /// </summary>
    public static string Fill(string text, Person p) => FieldRx.Replace(text, m => m.Groups[1].Value switch
    {
        "NOME" => p.Nome,
        "PRIMEIRO_NOME" => !string.IsNullOrWhiteSpace(p.PrimeiroNome) ? p.PrimeiroNome : p.Nome.Split(' ', StringSplitOptions.RemoveEmptyEntries) is [var first, ..] ? first : "",
        "CARGO_FUNCAO" => p.CargoFuncao,
        "SETOR" => p.Setor,
        "DATA_ADMISSAO" => Date(p.DataAdmissao),
        "DATA_NASC" => Date(p.DataNasc),
        "CPF" => p.Cpf,
        "RG" => p.Rg,
        "PAI" => p.Pai,
        "MAE" => p.Mae,
        "VALIDADE" => Date(p.Validade),
        "CODBARRA" => !string.IsNullOrWhiteSpace(p.CodBarra) ? p.CodBarra : p.Id.ToString(CultureInfo.InvariantCulture),
        "ID" => p.Id.ToString(CultureInfo.InvariantCulture),
        _ => m.Value
    });

    static string Date(DateTime? d) => d?.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Modules of a Code 128 barcode (one row) or a QR code, without quiet zone; null when the text
    /// cannot be encoded (empty, or characters Code 128 does not have).
    /// </summary>
    public static BitMatrix? Encode(ElementKind kind, string text)
    {
        if (text.Length == 0) return null;
        try
        {
            var hints = new Dictionary<EncodeHintType, object> { [EncodeHintType.MARGIN] = 0, [EncodeHintType.CHARACTER_SET] = "UTF-8" };
            return new MultiFormatWriter().encode(text, kind == ElementKind.QrCode ? BarcodeFormat.QR_CODE : BarcodeFormat.CODE_128, 0, 0, hints);
        }
        catch (Exception) { return null; }
    }

    // ---------- Desenho ----------

    /// <summary>
    /// Desenha um lado do modelo em (0,0) com scale pixels por mm. Sem pessoa, usa os dados de
    /// exemplo. designMode marca a caixa da foto vazia para que seja vista no editor.
    /// </summary>
    public static void Draw(DrawingContext ctx, BadgeTemplate t, bool back, Person? person, double scale, bool designMode = false)
    {
        var p = person ?? Person.Exemplo();
        var side = t.Side(back);
        var card = new Rect(0, 0, t.WidthMm * scale, t.HeightMm * scale);
        ctx.DrawRectangle(Brush(side.BackgroundColor), null, card);
        if (LoadImage(side.BackgroundImage) is { } bg) DrawCropped(ctx, bg, card);

        foreach (var e in side.Elements)
        {
            if (!e.Visible) continue;
            var r = new Rect(e.X * scale, e.Y * scale, Math.Max(0, e.W) * scale, Math.Max(0, e.H) * scale);
            var m = Matrix.Identity;
            if (Math.Abs(e.Rotation) > 0.01)
                m = Matrix.CreateTranslation(-r.Center.X, -r.Center.Y) * Matrix.CreateRotation(e.Rotation * Math.PI / 180) * Matrix.CreateTranslation(r.Center.X, r.Center.Y);
            using (ctx.PushTransform(m))
            using (ctx.PushOpacity(Math.Clamp(e.Opacity, 0, 1)))
                DrawElement(ctx, e, r, p, scale, designMode);
        }
    }

    static Pen? StrokePen(BadgeElement e, double scale) =>
        e.StrokeWidth > 0 && Color.TryParse(e.Stroke, out var c) && c.A > 0 ? new Pen(new SolidColorBrush(c), e.StrokeWidth * scale) : null;

    static void DrawElement(DrawingContext ctx, BadgeElement e, Rect r, Person p, double scale, bool designMode)
    {
        switch (e.Kind)
        {
            case ElementKind.Text: DrawText(ctx, e, r, Fill(e.Text, p), scale); break;
            case ElementKind.Photo: DrawPhoto(ctx, e, r, p, scale, designMode); break;
            case ElementKind.Image:
                if (LoadImage(e.Image) is { } img && img.Size.Width > 0 && img.Size.Height > 0)
                {
                    // Uniform: the whole image, as large as fits, centred in the box.
                    var k = Math.Min(r.Width / img.Size.Width, r.Height / img.Size.Height);
                    var sz = img.Size * k;
                    using (ctx.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.HighQuality }))
                        ctx.DrawImage(img, new Rect(r.X + (r.Width - sz.Width) / 2, r.Y + (r.Height - sz.Height) / 2, sz.Width, sz.Height));
                }
                break;
            case ElementKind.Barcode: DrawBarcode(ctx, e, r, Fill(e.Text, p)); break;
            case ElementKind.QrCode: DrawQr(ctx, e, r, Fill(e.Text, p)); break;
            case ElementKind.Rectangle:
                ctx.DrawRectangle(Brush(e.Fill), StrokePen(e, scale), r, e.CornerRadius * scale, e.CornerRadius * scale);
                break;
            case ElementKind.Ellipse:
                ctx.DrawEllipse(Brush(e.Fill), StrokePen(e, scale), r.Center, r.Width / 2, r.Height / 2);
                break;
            case ElementKind.Line:
                // Drawn across the middle of its box; rotation gives other angles.
                if (StrokePen(e, scale) is { } pen) ctx.DrawLine(pen, new Point(r.Left, r.Center.Y), new Point(r.Right, r.Center.Y));
                break;
        }
    }

    /// <summary>
    /// A font the system lacks (such as the default "Inter", which the app carries itself through
    /// WithInterFont) falls back to the bundled Inter.
    /// </summary>
    static FormattedText Format(BadgeElement e, string text, double pt, double scale, double width) =>
        new(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(e.FontFamily + ", fonts:Inter#Inter"), e.Italic ? FontStyle.Italic : FontStyle.Normal, e.Bold ? FontWeight.Bold : FontWeight.Normal),
            Math.Max(0.1, pt * MmPerPt * scale), Brush(e.Color))
        {
            MaxTextWidth = Math.Max(1, width),
            TextAlignment = e.Align switch { TextAlign.Left => TextAlignment.Left, TextAlign.Right => TextAlignment.Right, _ => TextAlignment.Center }
        };

    static void DrawText(DrawingContext ctx, BadgeElement e, Rect r, string text, double scale)
    {
        if (text.Length == 0) return;
        var pt = e.FontSize;
        var ft = Format(e, text, pt, scale, r.Width);
        // Wrapped at the box width; AutoShrink lowers the size in 5% steps until the lines fit the
        // height and no single word is wider than the box (down to a fifth of the size set).
        while (e.AutoShrink && pt > e.FontSize / 5 && (ft.Height > r.Height || LongestWord(e, text, pt, scale) > r.Width))
            ft = Format(e, text, pt *= 0.95, scale, r.Width);
        // Centred vertically in the box.
        ctx.DrawText(ft, new Point(r.X, r.Y + (r.Height - ft.Height) / 2));
    }

    static double LongestWord(BadgeElement e, string text, double pt, double scale)
    {
        double max = 0;
        foreach (var w in text.Split([' ', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries))
            max = Math.Max(max, Format(e, w, pt, scale, double.MaxValue / 4).WidthIncludingTrailingWhitespace);
        return max;
    }

    /// <summary>Draws the bitmap so that it fills r without distortion, cutting the excess evenly.</summary>
    static void DrawCropped(DrawingContext ctx, Bitmap bmp, Rect r)
    {
        var s = bmp.Size;
        if (s.Width <= 0 || s.Height <= 0 || r.Width <= 0 || r.Height <= 0) return;
        var k = Math.Max(r.Width / s.Width, r.Height / s.Height);
        double sw = r.Width / k, sh = r.Height / k;
        using (ctx.PushRenderOptions(new RenderOptions { BitmapInterpolationMode = BitmapInterpolationMode.HighQuality }))
            ctx.DrawImage(bmp, new Rect((s.Width - sw) / 2, (s.Height - sh) / 2, sw, sh), r);
    }

    static void DrawPhoto(DrawingContext ctx, BadgeElement e, Rect r, Person p, double scale, bool designMode)
    {
        Geometry shape = e.Shape switch
        {
            PhotoShape.Circle => new EllipseGeometry(r),
            PhotoShape.Rounded => new RectangleGeometry(r, e.CornerRadius * scale, e.CornerRadius * scale),
            _ => new RectangleGeometry(r)
        };
        var photo = LoadPhoto(p.Foto);
        ctx.DrawGeometry(photo == null ? Brush(e.Fill) : null, null, shape);
        using (ctx.PushGeometryClip(shape))
        {
            if (photo != null) DrawCropped(ctx, photo, r);
            else if (designMode)
            {
                // Silhueta (cabeça e ombros) marca a caixa vazia no editor e nas prévias.
                var ink = new SolidColorBrush(Color.FromArgb(70, 60, 70, 90));
                double u = Math.Min(r.Width, r.Height);
                ctx.DrawEllipse(ink, null, new Point(r.Center.X, r.Y + r.Height * 0.42), u * 0.2, u * 0.2);
                ctx.DrawEllipse(ink, null, new Point(r.Center.X, r.Bottom + u * 0.08), u * 0.4, u * 0.38);
            }
        }
        if (StrokePen(e, scale) is { } pen) ctx.DrawGeometry(null, pen, shape);
    }

    static void DrawBarcode(DrawingContext ctx, BadgeElement e, Rect r, string text)
    {
        // Code 128 has one row of modules, stretched over the whole box.
        if (Encode(ElementKind.Barcode, text) is { } m)
            DrawModules(ctx, Brush(e.Color), m, r.X, r.Y, r.Width / m.Width, r.Height / m.Height);
    }

    static void DrawQr(DrawingContext ctx, BadgeElement e, Rect r, string text)
    {
        if (Encode(ElementKind.QrCode, text) is not { } m) return;
        // Square modules, centred in the box at its smaller side.
        double mw = Math.Min(r.Width, r.Height) / m.Width;
        DrawModules(ctx, Brush(e.Color), m, r.X + (r.Width - mw * m.Width) / 2, r.Y + (r.Height - mw * m.Height) / 2, mw, mw);
    }

    /// <summary>
    /// Each run of dark modules in a row is one rectangle of a single geometry, so neighbouring
    /// rows leave no light seams between them when the edges are anti-aliased.
    /// </summary>
    static void DrawModules(DrawingContext ctx, IBrush ink, BitMatrix m, double ox, double oy, double mw, double mh)
    {
        var g = new StreamGeometry();
        using (var sg = g.Open())
        {
            sg.SetFillRule(FillRule.NonZero);
            for (int y = 0; y < m.Height; y++)
                for (int x = 0; x < m.Width; x++)
                {
                    if (!m[x, y]) continue;
                    int x0 = x;
                    while (x + 1 < m.Width && m[x + 1, y]) x++;
                    double l = ox + x0 * mw, rt = ox + (x + 1) * mw, t = oy + y * mh, b = t + mh;
                    sg.BeginFigure(new Point(l, t), true);
                    sg.LineTo(new Point(rt, t)); sg.LineTo(new Point(rt, b)); sg.LineTo(new Point(l, b));
                    sg.EndFigure(true);
                }
        }
        ctx.DrawGeometry(ink, null, g);
    }
}
