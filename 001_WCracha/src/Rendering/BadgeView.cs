/*
 * The control that shows a badge on the People, Print and Designer pages. The pages set the plain
 * properties and then call InvalidateVisual. Millimetres are scaled to the control's width, so a
 * 54 mm card in a 216 px wide view is drawn at 4 px per mm. A null Person shows the sample data.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using WCracha.Models;

namespace WCracha.Rendering;

/// <summary>Prévia do crachá (frente ou verso) de um modelo para uma pessoa.</summary>
public class BadgeView : Control
{
    public BadgeTemplate? Template { get; set; }
    public bool BackSide { get; set; }
    /// <summary>null = dados de exemplo.</summary>
    public Person? Person { get; set; }
    /// <summary>Marca a caixa da foto vazia.</summary>
    public bool DesignMode { get; set; }
    /// <summary>Recorta o cartão com os cantos arredondados do modelo (CornerMm).</summary>
    public bool Rounded { get; set; }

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
