/*
 * Builds the designer's Avalonia controls in code. Every input field reports edits through a
 * callback instead of a binding, and it subscribes only after its initial value is set, so
 * creating a field never fires that callback. The colour field routes palette clicks through its
 * hex box, so picks and typing share one validation path. The image gallery lists the library
 * through Storage, imports new files through PickFile and reports the chosen name. Photos are
 * shrunk to JPEG with SkiaSharp, and Toast closes itself through the one-shot timer in
 * DispatcherTimerHelper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using WCracha.Rendering;
using WCracha.Services;

namespace WCracha.Views;

/// <summary>
/// Holds no mutable state: every call builds fresh controls, brushes and flyouts, so nothing is
/// shared between fields or galleries.
/// </summary>
public static class UiKit
{
    // ---- Tokens visuais ---------------------------------------------------
    public static readonly Color Accent = Color.Parse("#2563EB");
    /// <summary>
    /// Muted is the default Label colour, Line outlines swatches and palette cells, and Surface
    /// fills gallery thumbnails.
    /// </summary>
    public static readonly Color Ink = Color.Parse("#0F172A");
    public static readonly Color Muted = Color.Parse("#64748B");
    public static readonly Color Line = Color.Parse("#E2E8F0");
    public static readonly Color Surface = Color.Parse("#F1F5F9");

    /// <summary>Paleta de cores sugeridas (34) — a grade entra inteira no popup.
    /// Última entrada: transparente (para deixar o campo fora do crachá).</summary>
    public static readonly string[] Palette =
    {
        "#000000", "#1F2937", "#4B5563", "#9CA3AF", "#E5E7EB", "#FFFFFF",
        "#7F1D1D", "#B91C1C", "#EF4444", "#F97316", "#FBBF24", "#FDE68A",
        "#14532D", "#15803D", "#22C55E", "#0B7A75", "#14B8A6", "#99F6E4",
        "#1E3A8A", "#1F4E8C", "#2563EB", "#38BDF8", "#BAE6FD", "#14213D",
        "#4C1D95", "#7C3AED", "#C084FC", "#9D174D", "#EC4899", "#F9A8D4",
        "#78350F", "#A16207", "#D6A77A", "#00000000",
    };

    // ---- Botões -----------------------------------------------------------

    public static Button Btn(string text, Action click, string? tip = null, bool primary = false, bool danger = false, bool wide = false)
    {
        var b = new Button { Content = text, Padding = new Thickness(12, 6), CornerRadius = new CornerRadius(6), Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand) };
        // wide ocupa toda a largura do painel
        if (wide) b.HorizontalAlignment = HorizontalAlignment.Stretch;
        if (primary)
        {
            b.Background = new SolidColorBrush(Accent);
            b.Foreground = Brushes.White;
        }
        // Danger only recolours the text and is applied after primary, so passing both gives the
        // accent background with red text.
        if (danger) b.Foreground = new SolidColorBrush(Color.Parse("#B91C1C"));
        if (tip != null) ToolTip.SetTip(b, tip);
        // The callback gets no arguments. An async lambda passed here runs as async void, and
        // Click returns at its first await.
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>
    /// A null color falls back to Muted. Vertical centring keeps the label level with taller fields
    /// in Row.
    /// </summary>
    public static TextBlock Label(string text, double size = 12, bool bold = false, Color? color = null) =>
        new()
        {
            Text = text,
            FontSize = size,
            FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
            Foreground = new SolidColorBrush(color ?? Muted),
            VerticalAlignment = VerticalAlignment.Center,
        };

    /// <summary>Linha de formulário: rótulo à esquerda + controle.</summary>
    public static Control Row(string label, Control field, double labelWidth = 104)
    {
        // A labelWidth of 104 yields "104,*": a fixed 104-pixel label column and a field column
        // that takes the rest.
        var g = new Grid { ColumnDefinitions = new ColumnDefinitions($"{labelWidth},*"), Margin = new Thickness(0, 2) };
        g.Children.Add(Label(label));
        // This sets the column on the caller's control itself. The label needs no call because it
        // stays in column 0.
        Grid.SetColumn(field, 1);
        g.Children.Add(field);
        return g;
    }

    public static Control Section(string title, params Control[] items)
    {
        var sp = new StackPanel { Spacing = 4, Margin = new Thickness(0, 0, 0, 12) };
        // ToUpperInvariant gives the same capitals under any UI culture, so "Texto" always becomes
        // "TEXTO".
        sp.Children.Add(new TextBlock
        {
            Text = title.ToUpperInvariant(),
            FontSize = 10.5,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(Accent),
            Margin = new Thickness(0, 4, 0, 2),
        });
        foreach (var i in items) sp.Children.Add(i);
        return sp;
    }

    public static NumericUpDown Num(double value, double min, double max, double inc, Action<double> changed, string fmt = "0.0")
    {
        var n = new NumericUpDown
        {
            Minimum = (decimal)min, Maximum = (decimal)max, Increment = (decimal)inc,
            Value = (decimal)value, FormatString = fmt, MinWidth = 90, HorizontalAlignment = HorizontalAlignment.Stretch,
        };
        // NewValue is null when the box is emptied. The callback is then skipped, so the caller
        // keeps the last number it received.
        n.ValueChanged += (_, e) => { if (e.NewValue is { } v) changed((double)v); };
        return n;
    }

    public static TextBox Text(string value, Action<string> changed, bool multiline = false)
    {
        var t = new TextBox { Text = value, AcceptsReturn = multiline, TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap, MinHeight = multiline ? 60 : 0 };
        // A null Text is reported as an empty string, so callers never receive null.
        t.TextChanged += (_, _) => changed(t.Text ?? "");
        return t;
    }

    /// <summary>Seletor de cor: amostra + entrada hex + palette flutuante.</summary>
    public static Control ColorField(string value, Action<string> changed)
    {
        var swatch = new Border { Width = 28, Height = 28, CornerRadius = new CornerRadius(5), BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(1) };
        var hex = new TextBox { Text = value, Watermark = "#RRGGBB", MinWidth = 90 };
        // This runs on every keystroke before validation, so the swatch follows the raw text even
        // while it is not yet a colour.
        void Refresh() => swatch.Background = BadgeRenderer.Brush(hex.Text ?? "");
        Refresh();
        hex.TextChanged += (_, _) =>
        {
            Refresh();
            // Only text that Color.TryParse accepts reaches the caller. A partial "#12" updates
            // the swatch but not the caller. The eight-digit "#00000000" parses as ARGB, so
            // transparency is passed on.
            if (Avalonia.Media.Color.TryParse(hex.Text ?? "", out _)) changed(hex.Text!);
        };

        // Each cell takes 28 + 2 + 2 = 32 pixels, so a width of 220 fits six per row. The 34
        // colours therefore form five full rows plus one row of four, matching the palette's
        // layout.
        var wrap = new WrapPanel { Width = 220 };
        var flyout = new Flyout { Content = wrap, Placement = PlacementMode.BottomEdgeAlignedLeft };
        foreach (var c in Palette)
        {
            // The transparent entry gets a checkerboard instead of an invisible fill so that it
            // can be seen in the grid.
            var cell = new Button
            {
                Width = 28, Height = 28, Margin = new Thickness(2), Padding = new Thickness(0),
                CornerRadius = new CornerRadius(5), BorderBrush = new SolidColorBrush(Line),
                Background = c == "#00000000" ? CheckerBrush() : BadgeRenderer.Brush(c),
            };
            if (c == "#00000000") ToolTip.SetTip(cell, "Transparente");
            // Writing hex.Text raises TextChanged, which refreshes the swatch and calls changed.
            // The flyout is closed afterwards.
            cell.Click += (_, _) => { hex.Text = c; flyout.Hide(); };
            wrap.Children.Add(cell);
        }

        var btn = new Button { Content = swatch, Padding = new Thickness(2), Flyout = flyout };

        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        panel.Children.Add(btn);
        panel.Children.Add(hex);
        return panel;
    }

    /// <summary>
    /// One 8x8 white tile holds light-grey 4x4 squares at the top-left and bottom-right. Tiling it
    /// at an absolute 8 pixels yields a checkerboard.
    /// </summary>
    private static IBrush CheckerBrush()
    {
        var px = new DrawingGroup();
        using (var ctx = px.Open())
        {
            ctx.DrawRectangle(Brushes.White, null, new Rect(0, 0, 8, 8));
            ctx.DrawRectangle(Brushes.LightGray, null, new Rect(0, 0, 4, 4));
            ctx.DrawRectangle(Brushes.LightGray, null, new Rect(4, 4, 4, 4));
        }
        return new DrawingBrush(px) { TileMode = TileMode.Tile, DestinationRect = new RelativeRect(0, 0, 8, 8, RelativeUnit.Absolute) };
    }

    // ---- Seletor da biblioteca de imagens ---------------------------------

    public static void ShowImageGallery(Control anchor, Action<string> picked, bool allowNone, Action? libraryChanged = null)
    {
        // The gallery is rebuilt on each call, so images imported since the last call appear
        // without any refresh.
        var wrap = new WrapPanel { MaxWidth = 440 };
        var scroll = new ScrollViewer { Content = wrap, MaxHeight = 420, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled };
        var stack = new StackPanel { Spacing = 8 };
        var fly = new Flyout { Content = stack, Placement = PlacementMode.BottomEdgeAlignedLeft };

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        actions.Children.Add(Btn("Importar imagem…", async () =>
        {
            var path = await PickFile(anchor, "Escolher imagem", ("Imagens", new[] { "*.png", "*.jpg", "*.jpeg", "*.bmp", "*.webp" }));
            // A cancelled dialog, or a choice with no local path, returns null and leaves the
            // flyout open.
            if (path == null) return;
            var name = Storage.ImportImage(path);
            fly.Hide();
            // Callbacks run in a fixed order: the flyout closes, picked gets the name returned by
            // ImportImage, and libraryChanged runs last.
            picked(name);
            libraryChanged?.Invoke();
        }, primary: true));
        // Choosing "Nenhuma" reports an empty string, so callers treat "" as no image.
        if (allowNone) actions.Children.Add(Btn("Nenhuma", () => { fly.Hide(); picked(""); }));
        stack.Children.Add(actions);
        stack.Children.Add(scroll);

        foreach (var name in Storage.ListImages())
        {
            Bitmap? bmp = null;
            // Miniatura decodificada na largura da célula (~120px) da grade.
            try { using var fs = File.OpenRead(Storage.ImagePath(name)); bmp = Bitmap.DecodeToWidth(fs, 120, BitmapInterpolationMode.HighQuality); } catch { }
            if (bmp == null) continue;
            // The 120-pixel decode is shown scaled down into a 64x90 box. Uniform stretch keeps
            // the aspect ratio.
            var img = new Image { Source = bmp, Width = 64, Height = 90, Stretch = Avalonia.Media.Stretch.Uniform };
            var cell = new Button
            {
                Content = img, Margin = new Thickness(3), Padding = new Thickness(3),
                Background = new SolidColorBrush(Surface),
            };
            ToolTip.SetTip(cell, name);
            cell.Click += (_, _) => { fly.Hide(); picked(name); };
            wrap.Children.Add(cell);
        }

        fly.ShowAt(anchor);
    }

    // ---- Diálogos de arquivo ----------------------------------------------

    public static async System.Threading.Tasks.Task<string?> PickFile(Control anchor, string title, params (string Name, string[] Patterns)[] filters)
    {
        var top = TopLevel.GetTopLevel(anchor);
        // An anchor outside any window has no TopLevel. The result is then null, the same as a
        // cancelled dialog.
        if (top == null) return null;
        var types = new List<FilePickerFileType>();
        foreach (var (name, pats) in filters) types.Add(new FilePickerFileType(name) { Patterns = pats });
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = types,
        });
        // TryGetLocalPath gives null for items without a file-system path, which callers cannot
        // tell apart from cancelling.
        return files.Count > 0 ? files[0].TryGetLocalPath() : null;
    }

    public static async System.Threading.Tasks.Task<string?> SaveFile(Control anchor, string title, string suggested, string ext, string kind)
    {
        var top = TopLevel.GetTopLevel(anchor);
        if (top == null) return null;
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggested,
            DefaultExtension = ext,
            FileTypeChoices = new[] { new FilePickerFileType(kind) { Patterns = new[] { "*." + ext } } },
        });
        return file?.TryGetLocalPath();
    }

    /// <summary>Lado maior máximo das fotos preparadas.</summary>
    private const int LimiteFotoPx = 960;

    /// <summary>Lê a foto do disco e devolve os bytes redimensionados (≤ 960px) e
    /// recomprimidos em JPEG.</summary>
    public static byte[]? PrepararFoto(string path) => PrepararFotoBytes(File.ReadAllBytes(path));

    /// <summary>Igual a <see cref="PrepararFoto"/>, mas aceita os bytes já em memória.</summary>
    public static byte[]? PrepararFotoBytes(byte[] data)
    {
        // Decode returns null for data it does not recognise, and that null is passed on to the
        // caller.
        using var src = SkiaSharp.SKBitmap.Decode(data);
        if (src == null) return null;
        // A 4000x3000 photo gets 960/4000 = 0.24 and becomes 960x720. An 800x600 photo gives
        // min(1, 1.2) = 1 and keeps its size.
        double escala = Math.Min(1.0, (double)LimiteFotoPx / Math.Max(src.Width, src.Height));
        // Copy gives r a bitmap of its own, so disposing both r and src never disposes the same
        // bitmap twice.
        using var r = escala < 1 ? src.Resize(new SkiaSharp.SKImageInfo((int)(src.Width * escala), (int)(src.Height * escala)), SkiaSharp.SKSamplingOptions.Default) : src.Copy();
        using var img = SkiaSharp.SKImage.FromBitmap(r);
        // The output is always JPEG at quality 90, so any alpha channel in the source is not kept.
        using var enc = img.Encode(SkiaSharp.SKEncodedImageFormat.Jpeg, 90);
        return enc.ToArray();
    }

    /// <summary>Confirmação discreta — flyout fechando sozinho (2,5s).</summary>
    public static void Toast(Control anchor, string message)
    {
        var f = new Flyout { Content = new TextBlock { Text = message, Margin = new Thickness(6) }, Placement = PlacementMode.Bottom };
        f.ShowAt(anchor);
        // The timer ticks on the UI thread, where closing the flyout is allowed.
        DispatcherTimerHelper.After(2500, () => f.Hide());
    }
}

public static class DispatcherTimerHelper
{
    /// <summary>
    /// Runs the action once, ms milliseconds later, on the Avalonia dispatcher.
    /// </summary>
    public static void After(int ms, Action a)
    {
        var t = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(ms) };
        // Stopping before the action makes the timer one-shot. The closure keeps t reachable until
        // it fires.
        t.Tick += (_, _) => { t.Stop(); a(); };
        t.Start();
    }
}
