/*
 * Builds PipeWire property pods with the Pod helpers and feeds them to PipeWireControls. Info pods
 * go in through AddInfo and current values through SetValues. The tests then check the controls
 * reported, the values read back and the write pods from CreateWrites. A null from CreateWrites
 * means the write is refused. An empty list means nothing needs writing. Each test registers its
 * infos before passing values.
 */
using FlashCap;
using FlashCap.Internal.PipeWire;
using Xunit;
using static WCracha.Tests.Pod;

namespace WCracha.Tests;

// Controles da câmera a partir de PropInfo (faixas e menus) e Props (valores atuais).
public class FlashCapControlesTests
{
    // PropInfo: chave 1 = id da propriedade, 3 = tipo (escolha), 4 = rótulos
    static byte[] Info(uint id, params byte[][] resto) => Obj(0x40001, 1, [Prop(1, Id, id), .. resto]);
    static byte[] Valores(params byte[][] props) => Obj(0x40002, 2, props);

    [Fact]
    public void Faixa_com_passo_le_valor_e_recusa_escrita_fora_da_faixa_ou_do_passo()
    {
        var c = new PipeWireControls(false);
        // Kind 2 is a range with step: default 0, minimum -64, maximum 64, step 2. The unchecked
        // cast stores -64 as its two's-complement word.
        c.AddInfo(Info(0x20001, Escolha(3, 2, Int, 0, unchecked((uint)-64), 64, 2)));   // brilho
        c.SetValues([Valores(Prop(0x20001, Int, 10))]);
        var b = Assert.Single(c.GetControls());
        Assert.Equal((CaptureDeviceControlTypes.Brightness, -64, 64, 2, 0, false),
            (b.Type, b.Minimum, b.Maximum, b.Step, b.DefaultValue, b.SupportsAuto));
        Assert.Equal(10, c.GetValue(CaptureDeviceControlTypes.Brightness)!.Value);
        Assert.Null(c.GetValue(CaptureDeviceControlTypes.Contrast));
        // 66 is above the maximum. 11 is inside the range, but 11 - (-64) = 75 is not a multiple
        // of the step 2, so both writes are refused.
        Assert.Null(c.CreateWrites(CaptureDeviceControlTypes.Brightness, 66, false));
        Assert.Null(c.CreateWrites(CaptureDeviceControlTypes.Brightness, 11, false));
        Assert.Null(c.CreateWrites(CaptureDeviceControlTypes.Brightness, 10, true));      // sem automático
        // -20 is accepted because -20 - (-64) = 44 is even.
        var w = Assert.Single(c.CreateWrites(CaptureDeviceControlTypes.Brightness, -20, false)!);
        // Matches stays false until the reported value equals the written one.
        Assert.False(c.Matches(w));
        c.SetValues([Valores(Prop(0x20001, Int, unchecked((uint)-20)))]);
        Assert.True(c.Matches(w));
    }

    [Fact]
    public void Valor_float_vira_milesimos_e_volta_na_escrita()
    {
        var c = new PipeWireControls(false);
        // Kind 1 is a float range without step: default 0.5, range 0 to 1. It is exposed as
        // thousandths with step 1.
        c.AddInfo(Info(0x20002, Escolha(3, 1, Float, F(0.5f), F(0), F(1))));               // contraste
        c.SetValues([Valores(Prop(0x20002, Float, F(0.25f)))]);
        var k = Assert.Single(c.GetControls());
        Assert.Equal((0, 1000, 1, 500), (k.Minimum, k.Maximum, k.Step, k.DefaultValue));
        Assert.Equal(250, c.GetValue(CaptureDeviceControlTypes.Contrast)!.Value);
        var w = Assert.Single(c.CreateWrites(CaptureDeviceControlTypes.Contrast, 750, false)!);
        // Offset 32 skips the 16-byte object header and the 16-byte property header, landing on
        // the float value.
        Assert.Equal(0.75f, BitConverter.ToSingle(w, 32));
        // 0.7496 is 749.6 thousandths, which rounds to 750, so the write still counts as applied.
        c.SetValues([Valores(Prop(0x20002, Float, F(0.7496f)))]);   // arredondamento do driver
        Assert.True(c.Matches(w));
    }

    [Fact]
    public void Menu_com_rotulos_desliga_o_automatico_antes_do_valor_manual()
    {
        // nó v4l2: ids próprios do V4L2 + 0x1000000; exposição automática é um menu cujo valor
        // manual (1) só vem dos rótulos
        var c = new PipeWireControls(true);
        // The menu is an enumeration with default 3 and the single choice 3. The labels struct
        // pairs the integer 1 with its label text.
        c.AddInfo(Info(0x19A0901, Escolha(3, 3, Int, 3, 3),
            Prop(4, Struct, 4, 4, 1, 0, 7, 8, BitConverter.ToUInt32("Manu"u8), BitConverter.ToUInt32("al\0\0"u8))));
        // This stepped range 3..2047 is merged with the menu into a single Exposure control.
        c.AddInfo(Info(0x19A0902, Escolha(3, 2, Int, 156, 3, 2047, 1)));
        c.SetValues([Valores(Prop(0x19A0901, Int, 3), Prop(0x19A0902, Int, 156))]);
        var e = Assert.Single(c.GetControls());
        Assert.Equal((CaptureDeviceControlTypes.Exposure, true), (e.Type, e.SupportsAuto));
        Assert.True(c.GetValue(CaptureDeviceControlTypes.Exposure)!.IsAuto);
        // A manual value yields two writes in order: the menu set to 1, then the value 300. Offset
        // 16 holds each property key and offset 32 its value.
        var w = c.CreateWrites(CaptureDeviceControlTypes.Exposure, 300, false)!;
        Assert.Equal([0x19A0901u, 0x19A0902u], w.Select(x => BitConverter.ToUInt32(x, 16)));
        Assert.Equal([1, 300], w.Select(x => BitConverter.ToInt32(x, 32)));
        // 5000 exceeds the maximum 2047.
        Assert.Null(c.CreateWrites(CaptureDeviceControlTypes.Exposure, 5000, false));
        Assert.Empty(c.CreateWrites(CaptureDeviceControlTypes.Exposure, 0, true)!);          // já automático
    }
}
