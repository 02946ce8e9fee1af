/*
 * The control that shows a badge on the People, Print and Designer pages. Setting any of its
 * properties redraws it, so a page only has to set them. Millimetres are scaled to the control's
 * width, so a 54 mm card in a 216 px wide view is drawn at 4 px per mm. A null Person shows the
 * sample data.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using WCracha.Models;

namespace WCracha.Rendering;

/// <summary>Prévia do crachá (frente ou verso) de um modelo para uma pessoa.</summary>
public class BadgeView : Control
{
    BadgeTemplate? _template;
    Person? _person;
    bool _backSide, _designMode, _rounded;

    public BadgeTemplate? Template { get => _template; set => Set(ref _template, value); }
    public bool BackSide { get => _backSide; set => Set(ref _backSide, value); }
    /// <summary>null = dados de exemplo.</summary>
    public Person? Person { get => _person; set => Set(ref _person, value); }
    /// <summary>Marca a caixa da foto vazia.</summary>
    public bool DesignMode { get => _designMode; set => Set(ref _designMode, value); }
    /// <summary>Recorta o cartão com os cantos arredondados do modelo (CornerMm).</summary>
    public bool Rounded { get => _rounded; set => Set(ref _rounded, value); }

    void Set<T>(ref T field, T value) { field = value; InvalidateVisual(); }

    public override void Render(DrawingContext ctx)
    {
        base.Render(ctx);
        var t = Template;
        if (t == null || t.WidthMm <= 0 || Bounds.Width <= 0) return;
        var s = Bounds.Width / t.WidthMm;
        var card = new Rect(0, 0, t.WidthMm * s, t.HeightMm * s);
        using (Rounded ? ctx.PushClip(new RoundedRect(card, t.CornerMm * s)) : ctx.PushClip(card))
            BadgeRenderer.Draw(ctx, t, BackSide, Person, s, DesignMode);
    }
}
