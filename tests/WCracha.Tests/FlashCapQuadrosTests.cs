/*
 * Exercises PipeWireFrames.Normalize, which turns the plane list of a PipeWire buffer into one
 * contiguous frame, and the PixelBuffer path that turns raw frames into an encoded image.
 * Normalize returns the source pointer when the data can be used in place. Otherwise it returns
 * pointer 0 and writes the bytes into the caller's scratch array, which it allocates when null and
 * reuses through the ref parameter. The image test builds 4x4 frames per format, copies them in
 * through a native bitmap header, decodes the result with SkiaSharp and samples its corners.
 */
using FlashCap;
using FlashCap.Internal;
using FlashCap.Internal.PipeWire;
using SkiaSharp;
using Xunit;

namespace WCracha.Tests;

// Quadros: empacotamento dos planos do PipeWire e imagem extraída de cada formato cru.
public unsafe class FlashCapQuadrosTests
{
    /// <summary>
    /// n consecutive byte values starting at de, wrapping past 255 through the byte cast.
    /// </summary>
    static byte[] Seq(int n, int de) => [.. Enumerable.Range(de, n).Select(i => (byte)i)];

    [Fact]
    public void Normalize_RGB_tira_o_preenchimento_e_inverte_as_linhas()
    {
        // 5 px RGB24 = 15 bytes por linha; na origem o passo é 20, no destino 16 (múltiplo de 4)
        byte[] src = [.. Seq(15, 1), 9, 9, 9, 9, 9, .. Seq(15, 101), 9, 9, 9, 9, 9];
        // Prefilled with 0xFF so the row padding can be seen to be written as zero.
        byte[]? scratch = [.. Enumerable.Repeat((byte)0xFF, 32)];
        fixed (byte* p = src)
        {
            // With bottom-up false the rows are reversed and repacked. Each row's 15 pixel bytes
            // are rounded up to a stride of 16, giving 2 × 16 = 32 bytes in scratch.
            var f = PipeWireFrames.Normalize(PixelFormats.RGB24, 5, 2, [new((nint)p, 40, 20)], false, ref scratch);
            Assert.Equal((0, 32), (f.Pointer, f.Length));
            byte[] esperado = [.. Seq(15, 101), 0, .. Seq(15, 1), 0];
            Assert.Equal(esperado, scratch);
            // já de baixo para cima e no passo certo: o quadro é usado onde está
            var g = PipeWireFrames.Normalize(PixelFormats.RGB24, 5, 2, [new((nint)p, 32, 16)], true, ref scratch);
            // A pointer equal to the source means no copy was made.
            Assert.Equal(((nint)p, 32), (g.Pointer, g.Length));
        }
    }

    [Fact]
    public void Normalize_NV12_em_um_e_em_dois_planos()
    {
        byte[] y = Seq(8, 1), uv = Seq(4, 50), junto = [.. y, .. uv];
        byte[] comPasso = [1, 2, 3, 4, 0, 0, 5, 6, 7, 8, 0, 0, 50, 51, 52, 53, 0, 0];
        byte[]? scratch = null;
        fixed (byte* ppj = junto) fixed (byte* pp = comPasso) fixed (byte* ppy = y) fixed (byte* ppuv = uv)
        {
            nint pj = (nint)ppj, py = (nint)ppy, puv = (nint)ppuv;
            // A 4x2 NV12 frame needs 8 Y bytes plus 4 interleaved UV bytes. One 12-byte plane with
            // stride equal to the width is used in place.
            var f = PipeWireFrames.Normalize(PixelFormats.NV12, 4, 2, [new(pj, 12, 4)], false, ref scratch);
            Assert.Equal((pj, 12), (f.Pointer, f.Length));
            // Stride 6 (4 data bytes plus 2 padding) forces a compacting copy into the null
            // scratch, which Normalize allocates.
            f = PipeWireFrames.Normalize(PixelFormats.NV12, 4, 2, [new((nint)pp, 18, 6)], false, ref scratch);
            Assert.Equal((0, 12), (f.Pointer, f.Length));
            Assert.Equal(junto, scratch);
            // Cleared so the next comparison cannot pass on data left from the previous call.
            scratch = null;
            // Separate Y and UV planes are joined into one buffer, Y first.
            f = PipeWireFrames.Normalize(PixelFormats.NV12, 4, 2, [new(py, 8, 4), new(puv, 4, 4)], false, ref scratch);
            Assert.Equal(0, f.Pointer);
            Assert.Equal(junto, scratch);
            // One 11-byte plane is shorter than the 12 bytes the frame needs, and a 3-byte UV
            // plane is shorter than its 4; both throw.
            Assert.Throws<ArgumentException>(() => PipeWireFrames.Normalize(PixelFormats.NV12, 4, 2,
                [new(pj, 11, 4)], false, ref scratch));
            Assert.Throws<ArgumentException>(() => PipeWireFrames.Normalize(PixelFormats.NV12, 4, 2,
                [new(py, 8, 4), new(puv, 3, 4)], false, ref scratch));
        }
    }

    // 4x4: metade de cima vermelha, de baixo azul. RGB chega de baixo para cima (como o
    // Normalize entrega), YUV de cima para baixo; vermelho em BT.601 é Y 82 U 90 V 240, azul
    // Y 41 U 240 V 110.
    static byte[] Quadro(PixelFormats f)
    {
        // Two rows of the top colour and two of the bottom, in reverse when deBaixo is set.
        IEnumerable<byte> Linhas(byte[] cima, byte[] baixo, bool deBaixo) => deBaixo
            ? [.. baixo, .. baixo, .. cima, .. cima] : [.. cima, .. cima, .. baixo, .. baixo];
        byte[] Px(int n, params byte[] px) => [.. Enumerable.Repeat(px, n).SelectMany(b => b)];
        return f switch
        {
            PixelFormats.RGB24 => [.. Linhas(Px(4, 0, 0, 255), Px(4, 255, 0, 0), true)],
            PixelFormats.RGB32 => [.. Linhas(Px(4, 0, 0, 255, 0), Px(4, 255, 0, 0, 0), true)],
            PixelFormats.ARGB32 => [.. Linhas(Px(4, 0, 0, 255, 255), Px(4, 255, 0, 0, 255), true)],
            PixelFormats.YUYV => [.. Linhas(Px(2, 82, 90, 82, 240), Px(2, 41, 240, 41, 110), false)],
            PixelFormats.UYVY => [.. Linhas(Px(2, 90, 82, 240, 82), Px(2, 240, 41, 110, 41), false)],
            _ => [.. Linhas(Px(4, 82), Px(4, 41), false), .. Px(2, 90, 240), .. Px(2, 240, 110)],
        };
    }

    [Theory]
    [InlineData(PixelFormats.YUYV)]
    [InlineData(PixelFormats.UYVY)]
    [InlineData(PixelFormats.NV12)]
    [InlineData(PixelFormats.RGB24)]
    [InlineData(PixelFormats.RGB32)]
    [InlineData(PixelFormats.ARGB32)]
    public void ExtractImage_de_formato_cru_e_decodificavel_com_a_cor_certa(PixelFormats formato)
    {
        var dados = Quadro(formato);
        // The header describes a 4x4 frame of the tested format at 30/1. Its native memory is
        // freed after CopyIn even if the copy throws.
        var cabecalho = NativeMethods.AllocateBitmapHeader(new(formato, 4, 4, new(30, 1), "", true, ""));
        var buffer = new PixelBuffer(new DefaultBufferPool());
        try
        {
            fixed (byte* p = dados)
                buffer.CopyIn(cabecalho, (nint)p, dados.Length, 0, 0, TranscodeFormats.Auto);
        }
        finally { NativeMethods.FreeMemory(cabecalho); }
        using var bmp = SKBitmap.Decode(buffer.ExtractImage());
        Assert.Equal((4, 4), (bmp.Width, bmp.Height));
        // The summed channel error must stay under 8, which leaves room for YUV-to-RGB rounding.
        // Full opacity is required even for RGB32, whose fourth byte is 0.
        static void Perto(SKColor esperado, SKColor c) => Assert.True(
            Math.Abs(c.Red - esperado.Red) + Math.Abs(c.Green - esperado.Green) + Math.Abs(c.Blue - esperado.Blue) < 8
            && c.Alpha == 255, $"{c} != {esperado}");
        // Rows 0 and 1 must be red and rows 2 and 3 blue, so a missed flip of the bottom-up RGB
        // input fails here.
        Perto(new SKColor(255, 0, 0), bmp.GetPixel(0, 0));
        Perto(new SKColor(255, 0, 0), bmp.GetPixel(3, 1));
        Perto(new SKColor(0, 0, 255), bmp.GetPixel(0, 2));
        Perto(new SKColor(0, 0, 255), bmp.GetPixel(3, 3));
    }
}
