/*
 * Draws the program's icon with SkiaSharp and writes it as a 256 × 256 PNG: a blue rounded tile
 * with a white badge on a lanyard, holding a photo silhouette, name lines and a barcode. The
 * output is committed as Assets/app.png, which the main window and the About page load.
 */
using SkiaSharp;

namespace WCracha.Services;

/// <summary>Gera o ícone do programa (WCracha --icon caminho.png).</summary>
public static class IconMaker
{
    public static void Write(string path)
    {
        const int S = 256;
        using var surface = SKSurface.Create(new SKImageInfo(S, S, SKColorType.Rgba8888, SKAlphaType.Premul));
        var c = surface.Canvas;
        c.Clear(SKColors.Transparent);
        using var fill = new SKPaint { IsAntialias = true };

        // Fundo: quadrado arredondado azul em degradê.
        using (var sh = SKShader.CreateLinearGradient(new SKPoint(0, 0), new SKPoint(0, S), [new SKColor(0x2B, 0x6C, 0xC4), new SKColor(0x1F, 0x4E, 0x8C)], SKShaderTileMode.Clamp))
        {
            fill.Shader = sh;
            c.DrawRoundRect(new SKRect(8, 8, S - 8, S - 8), 48, 48, fill);
            fill.Shader = null;
        }

        // Cordão e presilha.
        using var strap = new SKPaint { IsAntialias = true, IsStroke = true, StrokeWidth = 10, StrokeCap = SKStrokeCap.Round, Color = new SKColor(0xFC, 0xA3, 0x11) };
        c.DrawLine(92, 8, 118, 58, strap);
        c.DrawLine(164, 8, 138, 58, strap);
        fill.Color = new SKColor(0xCB, 0xD5, 0xE1);
        c.DrawRoundRect(new SKRect(110, 50, 146, 74), 6, 6, fill);

        // Crachá branco com sombra leve e faixa no topo.
        var card = new SKRect(64, 64, 192, 240);
        fill.Color = new SKColor(0, 0, 0, 60);
        c.DrawRoundRect(new SKRect(card.Left + 3, card.Top + 5, card.Right + 3, card.Bottom + 5), 14, 14, fill);
        fill.Color = SKColors.White;
        c.DrawRoundRect(card, 14, 14, fill);
        c.Save();
        c.ClipRoundRect(new SKRoundRect(card, 14, 14), antialias: true);
        fill.Color = new SKColor(0x1F, 0x4E, 0x8C);
        c.DrawRect(new SKRect(card.Left, card.Top, card.Right, card.Top + 30), fill);
        c.Restore();
        fill.Color = SKColors.White;
        c.DrawRoundRect(new SKRect(116, 72, 140, 80), 4, 4, fill);

        // Foto: cabeça e ombros dentro de um círculo.
        fill.Color = new SKColor(0xE6, 0xE9, 0xEF);
        c.DrawCircle(128, 126, 30, fill);
        c.Save();
        c.ClipPath(CirclePath(128, 126, 30), antialias: true);
        fill.Color = new SKColor(0x8A, 0x9B, 0xB4);
        c.DrawCircle(128, 118, 11, fill);
        c.DrawOval(new SKRect(106, 134, 150, 170), fill);
        c.Restore();

        // Linhas do nome e do cargo.
        fill.Color = new SKColor(0x1F, 0x2A, 0x44);
        c.DrawRoundRect(new SKRect(88, 166, 168, 176), 5, 5, fill);
        fill.Color = new SKColor(0xA0, 0xAE, 0xC0);
        c.DrawRoundRect(new SKRect(100, 182, 156, 189), 3.5f, 3.5f, fill);

        // Código de barras.
        fill.Color = new SKColor(0x1F, 0x2A, 0x44);
        int[] bars = [2, 1, 1, 3, 2, 1, 3, 1, 1, 2, 1, 3, 2, 2, 1, 1, 3, 1, 2];
        float x = 95;
        for (int i = 0; i < bars.Length && x < 164; i++)
        {
            if (i % 2 == 0) c.DrawRect(new SKRect(x, 200, x + bars[i] * 2, 226), fill);
            x += bars[i] * 2;
        }

        using var img = surface.Snapshot();
        using var data = img.Encode(SKEncodedImageFormat.Png, 100);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var f = File.Create(path);
        data.SaveTo(f);
    }

    static SKPath CirclePath(float x, float y, float r)
    {
        var p = new SKPath();
        p.AddCircle(x, y, r);
        return p;
    }
}
