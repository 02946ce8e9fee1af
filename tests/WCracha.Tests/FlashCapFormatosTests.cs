/*
 * Encodes SPA format objects with the Pod helpers and checks how PipeWireFormats.Parse expands
 * them into a flat list of PipeWireFormat modes. There is one mode per combination of pixel
 * format, size and frame rate. Enumerations are expanded choice by choice. Ranges without step
 * give the default plus common modes that fit, and stepped ranges keep only values on the step.
 * Malformed input raises InvalidDataException. CreateFormatParameters is checked by parsing its
 * output back to the same mode.
 */
using System.IO;
using FlashCap;
using FlashCap.Internal.PipeWire;
using Xunit;

namespace WCracha.Tests;

// Monta objetos SPA (pods) como o PipeWire os entrega: cabeçalho de 16 bytes e propriedades
// alinhadas a 8 bytes.
static class Pod
{
    /// <summary>
    /// Type words written into property headers; the controls tests import the same constants.
    /// </summary>
    public const uint Int = 4, Id = 3, Float = 6, Rect = 10, Frac = 11, Struct = 14;

    /// <summary>
    /// The header words are size, object type 15, object type id and object id. The first word is
    /// then overwritten with the total length minus the 8 bytes of size and type. For example, a
    /// 16-byte header plus one 24-byte Prop gives size 32.
    /// </summary>
    public static byte[] Obj(uint tipo, uint id, params byte[][] props)
    {
        var b = Words(0, 15, tipo, id).Concat(props.SelectMany(p => p)).ToArray();
        BitConverter.GetBytes(b.Length - 8).CopyTo(b, 0);
        return b;
    }

    /// <summary>
    /// A property is key, flags 0, value size, value type and the values, zero-padded to a multiple
    /// of 8. Prop(1, Id, 2) is 20 bytes, padded to 24.
    /// </summary>
    public static byte[] Prop(uint chave, uint tipo, params uint[] valores) => Pad(
        Words(chave, 0, (uint)valores.Length * 4, tipo).Concat(Words(valores)));

    // escolha (choice): kind 0 nenhum, 1 faixa, 2 faixa com passo, 3 enumeração
    public static byte[] Escolha(uint chave, uint kind, uint tipo, params uint[] valores) => Pad(
        Words(chave, 0, 16 + (uint)valores.Length * 4, 19, kind, 0, tipo is Rect or Frac ? 8u : 4u, tipo)
            .Concat(Words(valores)));

    /// <summary>
    /// Passes a float as its raw IEEE 754 bits so it can travel among the uint words.
    /// </summary>
    public static uint F(float f) => BitConverter.SingleToUInt32Bits(f);

    public static IEnumerable<byte> Words(params uint[] w) => w.SelectMany(BitConverter.GetBytes);

    /// <summary>
    /// Zero-pads to the 8-byte alignment SPA uses between properties.
    /// </summary>
    static byte[] Pad(IEnumerable<byte> b) { var l = b.ToList(); while (l.Count % 8 != 0) l.Add(0); return [.. l]; }

    // Format/EnumFormat de vídeo: tipo de mídia video (2), subtipo raw (1) ou mjpg (0x20002)
    public static byte[] Formato(uint subtipo, params byte[][] props) => Obj(0x40003, 3,
        [Prop(1, Id, 2), Prop(2, Id, subtipo), .. props]);
}

public class FlashCapFormatosTests
{
    /// <summary>
    /// Renders each mode as format:WxH@num/den, in the order Parse returns them.
    /// </summary>
    static string Modos(PipeWireFormat[] f) => string.Join(" ", f.Select(x => x.Characteristics).Select(c =>
        $"{c.PixelFormat}:{c.Width}x{c.Height}@{c.FramesPerSecond.Numerator}/{c.FramesPerSecond.Denominator}"));

    [Fact]
    public void Parse_enumeracao_de_formatos_com_tamanho_e_taxa_fixos()
    {
        // The format choice lists default 4, then 4, 23 and 99. The repeated default is not
        // duplicated and 99 yields no mode.
        var f = PipeWireFormats.Parse(Pod.Formato(1,
            Pod.Escolha(0x20001, 3, Pod.Id, 4, 4, 23, 99),   // YUY2 (padrão), YUY2, NV12, desconhecido
            Pod.Prop(0x20003, Pod.Rect, 640, 480),
            Pod.Escolha(0x20004, 3, Pod.Frac, 30, 1, 30, 1, 15, 1)));
        // Modes are ordered by pixel format first, then by frame rate. The 30/1 default collapses
        // with its duplicate, giving 2 × 2 = 4 modes.
        Assert.Equal("YUYV:640x480@30/1 YUYV:640x480@15/1 NV12:640x480@30/1 NV12:640x480@15/1", Modos(f));
        Assert.All(f, x => Assert.True(x.Characteristics.IsDiscrete));
        // The third mode is the first NV12 one and keeps the raw SPA format word 23.
        Assert.Equal(23u, f[2].SpaFormat);
    }

    [Fact]
    public void Parse_faixa_sem_passo_usa_padrao_limites_e_modos_comuns_dentro_dela()
    {
        // No format id is given, so subtype 0x20002 alone selects JPEG. Size range: default
        // 700x500 within 320x240..1280x720. Rate range: default 30/1 within 1/1..30/1.
        var f = PipeWireFormats.Parse(Pod.Formato(0x20002,
            Pod.Escolha(0x20003, 1, Pod.Rect, 700, 500, 320, 240, 1280, 720),
            Pod.Escolha(0x20004, 1, Pod.Frac, 30, 1, 1, 1, 30, 1)));
        var c = f.Select(x => x.Characteristics).ToList();
        Assert.All(c, x => Assert.Equal(PixelFormats.JPEG, x.PixelFormat));
        Assert.All(c, x => Assert.False(x.IsDiscrete));
        Assert.Contains(c, x => x.Width == 700 && x.Height == 500);      // o padrão entra
        // 640x480 is a common size inside the range, and 15 fps a common rate inside 1..30.
        Assert.Contains(c, x => x.Width == 640 && x.Height == 480 && (double)x.FramesPerSecond == 15);
        Assert.DoesNotContain(c, x => x.Width == 1920 || x.Width < 320 || (double)x.FramesPerSecond > 30);
        // a taxa padrão 30/1 coincide com a comum 30/1: sem repetição
        Assert.Equal(c.Count, c.Distinct().Count());
    }

    [Fact]
    public void Parse_faixa_com_passo_so_aceita_valores_no_passo()
    {
        // Format 16 maps to RGB24. Sizes step by 160x120 from 160x120, and rates step by 5 from 5
        // to 30.
        var f = PipeWireFormats.Parse(Pod.Formato(1, Pod.Prop(0x20001, Pod.Id, 16),
            Pod.Escolha(0x20003, 2, Pod.Rect, 160, 120, 160, 120, 1280, 720, 160, 120),
            Pod.Escolha(0x20004, 2, Pod.Frac, 5, 1, 5, 1, 30, 1, 5, 1)));
        var c = f.Select(x => x.Characteristics).ToList();
        // 640x480 sits on the step: (640-160)/160 = 3 and (480-120)/120 = 3.
        Assert.Contains(c, x => x.Width == 640 && x.Height == 480);
        Assert.DoesNotContain(c, x => x.Width == 1024);                  // (1024-160) % 160 != 0
        Assert.Contains(c, x => (double)x.FramesPerSecond == 25);
        // 24 and 29.97 fps are off the 5 fps step from 5, so they are dropped while 25 is kept.
        Assert.DoesNotContain(c, x => (double)x.FramesPerSecond is 24 or > 29.9 and < 29.98);
        Assert.All(c, x => Assert.Equal(PixelFormats.RGB24, x.PixelFormat));
    }

    [Fact]
    public void Parse_recusa_modificador_dmabuf_e_pod_malformado()
    {
        var props = new[] { Pod.Prop(0x20001, Pod.Id, 4), Pod.Prop(0x20003, Pod.Rect, 640, 480),
            Pod.Prop(0x20004, Pod.Frac, 30, 1) };
        // A fixed format gives exactly one mode. Adding the modifier property (key 0x20002) makes
        // Parse reject the whole format.
        Assert.Single(PipeWireFormats.Parse(Pod.Formato(1, props)));
        Assert.Empty(PipeWireFormats.Parse(Pod.Formato(1, [.. props, Pod.Prop(0x20002, Pod.Int, 0, 0)])));
        var ruim = Pod.Formato(1, props);
        // Dropping the last 8 bytes leaves the header size pointing past the data. Below, the
        // first property header starts at byte 16: key at 16, flags at 20, size at 24.
        Assert.Throws<InvalidDataException>(() => PipeWireFormats.Parse(ruim[..^8]));
        ruim[16 + 8] = 200;                                               // tamanho de valor além do fim
        Assert.Throws<InvalidDataException>(() => PipeWireFormats.Parse(ruim));
    }

    [Fact]
    public void CreateFormatParameters_volta_ao_mesmo_modo_pelo_Parse()
    {
        // One raw mode with a fractional 30000/1001 rate and one JPEG mode with no format id. Each
        // must survive CreateFormatParameters followed by Parse with characteristics, subtype and
        // SPA format intact.
        foreach (var pod in new[] {
            Pod.Formato(1, Pod.Prop(0x20001, Pod.Id, 23), Pod.Prop(0x20003, Pod.Rect, 1280, 720), Pod.Prop(0x20004, Pod.Frac, 30000, 1001)),
            Pod.Formato(0x20002, Pod.Prop(0x20003, Pod.Rect, 640, 480), Pod.Prop(0x20004, Pod.Frac, 15, 1)) })
        {
            var f = PipeWireFormats.Parse(pod).Single();
            var volta = PipeWireFormats.Parse(PipeWireFormats.CreateFormatParameters(f)).Single();
            Assert.Equal(f.Characteristics, volta.Characteristics);
            Assert.Equal((f.MediaSubtype, f.SpaFormat), (volta.MediaSubtype, volta.SpaFormat));
        }
    }
}
