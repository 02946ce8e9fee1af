/*
 * Builds the catalogue of ready-made badge layouts from scratch on each call, using small factory
 * helpers that each fill in one BadgeElement. All() returns five templates: four designed fronts,
 * the first of which also has a back side, and one empty template. Positions and sizes share one
 * coordinate space in which the whole card is 54 wide and 85.6 tall, as the full-width strips and
 * the full-height side strip show. Text in braces, such as {NOME} or {ID}, is stored as written in
 * the elements as a placeholder for staff data.
 */
using System.Collections.Generic;
using WCracha.Models;

namespace WCracha.Services;

/// <summary>Modelos de crachá prontos para uso.</summary>
public static class BuiltInTemplates
{
    // ---------- helpers ----------
    private static BadgeElement Txt(string name, double x, double y, double w, double h, string text,
        double pt, string color = "#000000", bool bold = false, TextAlign align = TextAlign.Center) =>
        new() { Kind = ElementKind.Text, Name = name, X = x, Y = y, W = w, H = h, Text = text,
                FontSize = pt, Color = color, Bold = bold, Align = align };

    /// <summary>
    /// Every photo element gets the fixed name "Foto" and corner radius 3, whatever its shape.
    /// Stroke, stroke width and fill fall back to the defaults shown, and templates pass their own
    /// values where they need a different border or backdrop.
    /// </summary>
    private static BadgeElement Photo(double x, double y, double w, double h, PhotoShape shape, string stroke = "#00000000", double sw = 0.8, string fill = "#E6E9EF") =>
        new() { Kind = ElementKind.Photo, Name = "Foto", X = x, Y = y, W = w, H = h, Shape = shape, Stroke = stroke, StrokeWidth = sw, Fill = fill, CornerRadius = 3 };

    /// <summary>
    /// Corner radius defaults to 0, and no template below passes another value.
    /// </summary>
    private static BadgeElement Rect(string name, double x, double y, double w, double h, string fill, double radius = 0) =>
        new() { Kind = ElementKind.Rectangle, Name = name, X = x, Y = y, W = w, H = h, Fill = fill, CornerRadius = radius };

    /// <summary>
    /// Only a file name string is stored in Image and no file is read here, so a missing logo file
    /// goes unnoticed while the catalogue is built.
    /// </summary>
    private static BadgeElement Logo(string img, double x, double y, double w, double h) =>
        new() { Kind = ElementKind.Image, Name = "Logotipo", X = x, Y = y, W = w, H = h, Image = img };

    /// <summary>
    /// Barcodes always carry the {CODBARRA} placeholder as their text; only position, size and
    /// colour vary from template to template.
    /// </summary>
    private static BadgeElement Bar(double x, double y, double w, double h, string color = "#000000") =>
        new() { Kind = ElementKind.Barcode, Name = "Código de barras", X = x, Y = y, W = w, H = h, Text = "{CODBARRA}", Color = color };

    // ---------- catálogo ----------
    public static List<BadgeTemplate> All()
    {
        // A new list and new element objects are created on every call, so a caller may edit a
        // returned template without changing what the next call returns.
        var list = new List<BadgeTemplate>();

        // 1) Crachá corporativo clássico (vertical)
        var t1 = new BadgeTemplate { Name = "Clássico Vertical" };
        t1.Front.Elements.AddRange(new[]
        {
            Rect("Faixa topo", 0, 0, 54, 24, "#1F4E8C"),
            Logo("logo01.png", 17, 2.5, 20, 19),
            Photo(14, 20, 26, 32, PhotoShape.Rounded, "#FFFFFF", 1.2),
            Txt("Nome", 3, 54.5, 48, 9, "{NOME}", 12, "#1F2A44", true),
            Txt("Cargo", 3, 63.5, 48, 5, "{CARGO_FUNCAO}", 8, "#4A5568"),
            Txt("Setor", 3, 68.5, 48, 4.5, "{SETOR}", 7.5, "#1F4E8C", true),
            Bar(9, 75, 36, 8)
        });
        // Only this first template sets HasBack and fills Back; the others leave the back side as
        // BadgeTemplate initialises it.
        t1.HasBack = true;
        // The QR element is built inline because no helper exists for it. Its text is the {ID}
        // placeholder, and at X 15 with width 24 it spans 15 to 39, centred on the 54-wide card.
        t1.Back.Elements.AddRange(new[]
        {
            Rect("Faixa", 0, 0, 54, 10, "#1F4E8C"),
            Txt("Título", 3, 2, 48, 6, "INFORMAÇÕES", 9, "#FFFFFF", true),
            Txt("CPF", 5, 16, 44, 5, "CPF: {CPF}", 8, "#1F2A44", false, TextAlign.Left),
            Txt("RG", 5, 22, 44, 5, "RG: {RG}", 8, "#1F2A44", false, TextAlign.Left),
            Txt("Nascimento", 5, 28, 44, 5, "Nasc.: {DATA_NASC}", 8, "#1F2A44", false, TextAlign.Left),
            Txt("Validade", 5, 34, 44, 5, "Validade: {VALIDADE}", 8, "#1F2A44", false, TextAlign.Left),
            new BadgeElement { Kind = ElementKind.QrCode, Name = "QR Code", X = 15, Y = 48, W = 24, H = 24, Text = "{ID}" },
            Txt("Rodapé", 3, 77, 48, 6, "Este crachá é de uso pessoal e intransferível.", 6, "#4A5568")
        });
        list.Add(t1);

        // 2) Moderno escuro com logo e foto circular
        var t2 = new BadgeTemplate { Name = "Moderno Escuro" };
        // A dark page colour is used instead of a full-size rectangle, and the white and pale
        // texts below rely on it for contrast.
        t2.Front.BackgroundColor = "#14213D";
        t2.Front.Elements.AddRange(new[]
        {
            Rect("Detalhe", 0, 0, 54, 3, "#FCA311"),
            Logo("logo02.png", 19, 6, 16, 16),
            Photo(11, 24, 32, 32, PhotoShape.Circle, "#FCA311", 1.2, "#2B3A67"),
            Txt("Nome", 3, 59, 48, 8, "{PRIMEIRO_NOME}", 15, "#FFFFFF", true),
            Txt("Nome completo", 3, 67, 48, 4.5, "{NOME}", 7, "#C9D1E8"),
            Txt("Cargo", 3, 72, 48, 4.5, "{CARGO_FUNCAO}", 8, "#FCA311", true),
            Rect("Rodapé", 0, 79.6, 54, 6, "#FCA311"),
            Txt("Setor", 3, 80.3, 48, 4.5, "{SETOR}", 7.5, "#14213D", true)
        });
        list.Add(t2);

        // 3) Crachá com faixa lateral
        var t3 = new BadgeTemplate { Name = "Corporativo Faixa Lateral" };
        // The side strip covers the full height of 85.6 at width 9, so the left-aligned texts
        // start at 12 to clear it.
        t3.Front.Elements.AddRange(new[]
        {
            Rect("Faixa lateral", 0, 0, 9, 85.6, "#0B7A75"),
            Logo("logo03.png", 11, 3, 40, 14),
            Photo(14, 20, 31, 38, PhotoShape.Rectangle, "#0B7A75", 0.8),
            Txt("Nome", 12, 60, 40, 8, "{NOME}", 11, "#0B3B39", true, TextAlign.Left),
            Txt("Cargo", 12, 68, 40, 4.5, "{CARGO_FUNCAO}", 8, "#4A5568", false, TextAlign.Left),
            Txt("Matrícula", 12, 73, 40, 4.5, "Matrícula {ID}", 7.5, "#0B7A75", true, TextAlign.Left),
            Bar(12, 78, 38, 6)
        });
        list.Add(t3);

        // 4) Cartão com a imagem de fundo fundo05.png
        var t4 = new BadgeTemplate { Name = "Fundo Correios" };
        // This front relies on a background image file and adds only a photo and three
        // left-aligned texts in a column from 4 to 32; the photo is given stroke width 0.
        t4.Front.BackgroundImage = "fundo05.png";
        t4.Front.Elements.AddRange(new[]
        {
            Photo(7.4, 35.6, 22.2, 22.6, PhotoShape.Rounded, "#00000000", 0, "#FFFFFF"),
            Txt("Nome", 4, 61, 28, 9, "{NOME}", 9, "#1F2A44", true, TextAlign.Left),
            Txt("Cargo", 4, 70.5, 28, 5, "{CARGO_FUNCAO}", 7, "#4A5568", false, TextAlign.Left),
            Txt("Matrícula", 4, 76, 28, 4, "Mat. {ID}", 7, "#1F2A44", true, TextAlign.Left)
        });
        list.Add(t4);

        // 5) Em branco, para começar do zero
        list.Add(new BadgeTemplate { Name = "Em branco" });

        // The list keeps the order of the numbered comments above and ends with the blank
        // template.
        return list;
    }
}
