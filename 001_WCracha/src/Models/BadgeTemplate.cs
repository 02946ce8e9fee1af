/*
 * A badge template as stored in the .wcm JSON files: card size in millimetres, a front and an
 * optional back side, each a list of elements drawn in list order. FilePath is where Storage read
 * or wrote the template and is never serialised. Colours are "#RRGGBB" or "#AARRGGBB" text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WCracha.Models;

public enum ElementKind { Text, Photo, Image, Barcode, QrCode, Rectangle, Ellipse, Line }

/// <summary>A ordem segue o combo do editor: "Retangular", "Cantos arredondados", "Redonda".</summary>
public enum PhotoShape { Rectangle, Rounded, Circle }

/// <summary>A ordem segue o combo do editor: "Esquerda", "Centro", "Direita".</summary>
public enum TextAlign { Left, Center, Right }

/// <summary>Modelo de crachá (arquivo .wcm).</summary>
public class BadgeTemplate
{
    public string Name { get; set; } = "Novo modelo";
    public double WidthMm { get; set; } = 54;
    public double HeightMm { get; set; } = 85.6;
    public double CornerMm { get; set; } = 3;
    public BadgeSide Front { get; set; } = new();
    public BadgeSide Back { get; set; } = new();
    public bool HasBack { get; set; }

    [JsonIgnore]
    public string FilePath { get; set; } = "";

    public BadgeSide Side(bool back) => back ? Back : Front;

    /// <summary>Cópia profunda (sem FilePath).</summary>
    public BadgeTemplate Clone()
    {
        var c = (BadgeTemplate)MemberwiseClone();
        c.Front = Front.Clone();
        c.Back = Back.Clone();
        c.FilePath = "";
        return c;
    }
}

/// <summary>Um lado (frente ou verso) do crachá.</summary>
public class BadgeSide
{
    public List<BadgeElement> Elements { get; set; } = [];
    public string BackgroundColor { get; set; } = "#FFFFFF";
    /// <summary>Nome de arquivo da biblioteca de imagens; "" = nenhuma.</summary>
    public string BackgroundImage { get; set; } = "";

    public BadgeSide Clone()
    {
        var c = (BadgeSide)MemberwiseClone();
        c.Elements = Elements.Select(e => e.Clone()).ToList();
        return c;
    }
}

/// <summary>Elemento do crachá; posição e tamanho em mm.</summary>
public class BadgeElement
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public ElementKind Kind { get; set; }
    public string Name { get; set; } = "";
    public double X { get; set; }
    public double Y { get; set; }
    public double W { get; set; } = 20;
    public double H { get; set; } = 10;
    /// <summary>Graus, em torno do centro.</summary>
    public double Rotation { get; set; }
    public double Opacity { get; set; } = 1;
    public bool Visible { get; set; } = true;
    public bool Locked { get; set; }
    public string Text { get; set; } = "";
    public string FontFamily { get; set; } = "Inter";
    /// <summary>Pontos (1 pt = 25,4/72 mm).</summary>
    public double FontSize { get; set; } = 10;
    public string Color { get; set; } = "#000000";
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public TextAlign Align { get; set; } = TextAlign.Center;
    public bool AutoShrink { get; set; } = true;
    public PhotoShape Shape { get; set; } = PhotoShape.Rectangle;
    public double CornerRadius { get; set; }
    public string Fill { get; set; } = "#00000000";
    public string Stroke { get; set; } = "#00000000";
    public double StrokeWidth { get; set; } = 0.5;
    /// <summary>Nome de arquivo da biblioteca de imagens.</summary>
    public string Image { get; set; } = "";

    public BadgeElement Clone() => (BadgeElement)MemberwiseClone();
}

/// <summary>Opções de JSON comuns aos arquivos .wcm e aos instantâneos do desfazer.</summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };
}
