/*
 * Runs FlashCap's public calls against a live PipeWire camera and the portal. The tests cover mode
 * enumeration, frame delivery and decoding in every pixel format, repeated start and stop, capture
 * under constant garbage collection, and reading and writing controls. Each test finds the camera
 * by name through Camera, opens a device on one of its characteristics with a frame delegate, and
 * waits with time limits instead of fixed sleeps, so a silent camera fails the test instead of
 * hanging it.
 */
using FlashCap;
using FlashCap.Internal.PipeWire;
using SkiaSharp;
using Xunit;

namespace WCracha.Tests;

// Ao vivo: a câmera substituta (stubs/camera) no PipeWire e o portal substituto (stubs/portal),
// com os hosts no ar (stubs/hosts.sh), pelas chamadas públicas do FlashCap.
public class CameraAoVivoTests
{
    const CaptureDeviceControlTypes Brilho = CaptureDeviceControlTypes.Brightness, Contraste = CaptureDeviceControlTypes.Contrast;

    /// <summary>
    /// Assert.Single fails when no descriptor has this name and also when two do, so a duplicate
    /// registration breaks every test here.
    /// </summary>
    static async Task<CaptureDeviceDescriptor> Camera() =>
        Assert.Single(await new CaptureDevices().EnumerateDescriptorsAsync().ToListAsync(), d => d.Name == "Stand-in Webcam");

    // Espera a condição até o prazo, olhando a cada 20 ms.
    static async Task<bool> Ate(Func<bool> cond, int ms = 5000)
    {
        var fim = DateTime.Now.AddMilliseconds(ms);
        while (!cond() && DateTime.Now < fim) await Task.Delay(20);
        // The condition is checked once more after the loop, so one that turns true right at the
        // deadline still returns true. A timeout returns false instead of throwing, which lets the
        // caller attach its own message.
        return cond();
    }

    [Fact]
    public async Task Enumeracao_acha_a_camera_com_seus_quatro_formatos()
    {
        var cam = await Camera();
        Assert.Equal(DeviceTypes.PipeWire, cam.DeviceType);
        // Order() sorts by enum value (RGB24 1, YUYV 5, NV12 6, JPEG 7), so the expected list is
        // already in that order and the assertion does not depend on the order the device
        // advertises its modes.
        Assert.Equal([PixelFormats.RGB24, PixelFormats.YUYV, PixelFormats.NV12, PixelFormats.JPEG],
            cam.Characteristics.Select(c => c.PixelFormat).Order());
        // Comparing the Fraction as a double means a rate given as 60/2 also passes as 30.0.
        Assert.All(cam.Characteristics, c => Assert.Equal((640, 480, 30.0), (c.Width, c.Height, (double)c.FramesPerSecond)));
    }

    [Fact]
    public async Task Cada_formato_chega_ao_delegate_e_decodifica_em_640x480()
    {
        var cam = await Camera();
        foreach (var modo in cam.Characteristics)
        {
            // RunContinuationsAsynchronously keeps the test's await from resuming on the capture
            // thread inside TrySetResult, while the delegate still holds the frame.
            var visto = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            using var dev = await cam.OpenAsync(modo, s =>
            {
                // ExtractImage só vale dentro do delegate: o buffer volta ao pool na saída
                using var bmp = SKBitmap.Decode(s.Buffer.ExtractImage());
                // TrySetResult lets later frames arrive harmlessly, because only the first one
                // sets the result. If decoding fails, bmp is null and the text reads "x", which
                // gives a readable mismatch instead of an exception.
                visto.TrySetResult($"{modo.PixelFormat} {bmp?.Width}x{bmp?.Height}");
            });
            await dev.StartAsync();
            Assert.Equal($"{modo.PixelFormat} 640x480", await visto.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            await dev.StopAsync();
        }
    }

    [Fact]
    public async Task Liga_para_e_liga_de_novo()
    {
        var cam = await Camera();
        int n = 0;
        // The delegate runs on the capture thread, so the counter is changed with Interlocked and
        // read with Volatile.
        using var dev = await cam.OpenAsync(cam.Characteristics[0], _ => Interlocked.Increment(ref n));
        for (int vez = 0; vez < 3; vez++)
        {
            await dev.StartAsync();
            Assert.True(dev.IsRunning);
            int antes = Volatile.Read(ref n);
            // Each round must bring at least five new frames, which shows that a restart after
            // StopAsync delivers frames again.
            Assert.True(await Ate(() => Volatile.Read(ref n) >= antes + 5), $"a volta {vez} não trouxe quadros");
            await dev.StopAsync();
            Assert.False(dev.IsRunning);
        }
        // parada, nenhum quadro novo chega ao delegate
        int parado = Volatile.Read(ref n);
        // After the final stop the count must stay the same across 300 ms.
        await Task.Delay(300);
        Assert.Equal(parado, Volatile.Read(ref n));
    }

    // Enquanto o teste espera pela câmera só o código nativo chama a conexão de volta: coletas de
    // lixo no meio da abertura, do início e da parada não podem levar os delegates dela.
    [Fact]
    public async Task Coletas_de_lixo_durante_a_espera_nao_derrubam_a_captura()
    {
        using var fim = new CancellationTokenSource();
        // Forces a collection about every millisecond on a pool thread until the token is
        // cancelled; the finally block then awaits it, so the loop never outlives the test.
        var coletor = Task.Run(() => { while (!fim.IsCancellationRequested) { GC.Collect(); Thread.Sleep(1); } });
        try
        {
            for (int vez = 0; vez < 3; vez++)
            {
                var cam = await Camera();
                // Indexing with vez uses the first three modes in turn, so the camera must
                // advertise at least three.
                using var dev = await cam.OpenAsync(cam.Characteristics[vez], _ => { });
                await dev.StartAsync();
                await dev.StopAsync();
            }
        }
        finally { fim.Cancel(); await coletor; }
    }

    [Fact]
    public async Task Controles_listados_lidos_gravados_e_fora_da_faixa_recusado()
    {
        var cam = await Camera();
        using var dev = await cam.OpenAsync(cam.Characteristics[0], _ => { });
        var ctl = await dev.GetControlsAsync();
        var b = Assert.Single(ctl, c => c.Type == Brilho);
        var c = Assert.Single(ctl, c => c.Type == Contraste);
        Assert.Equal((0, 255, 1, 128), (b.Minimum, b.Maximum, b.Step, b.DefaultValue));
        // For contrast the step is not checked.
        Assert.Equal((0, 64, 32), (c.Minimum, c.Maximum, c.DefaultValue));

        int antes = (await dev.GetControlValueAsync(Brilho))!.Value;
        int contraste = (await dev.GetControlValueAsync(Contraste))!.Value;
        // Picks 200 unless that is already the value, so the write is always observable.
        int novo = antes == 200 ? 201 : 200;
        try
        {
            Assert.True(await dev.SetControlValueAsync(Brilho, novo));
            Assert.Equal(novo, (await dev.GetControlValueAsync(Brilho))!.Value);
            // fora da faixa: recusado sem tocar no valor da câmera
            Assert.False(await dev.SetControlValueAsync(Contraste, 65));
            Assert.Equal(contraste, (await dev.GetControlValueAsync(Contraste))!.Value);
        }
        finally { await dev.SetControlValueAsync(Brilho, antes); }
        Assert.Equal(antes, (await dev.GetControlValueAsync(Brilho))!.Value);
    }

    [Fact]
    public async Task Enumeracao_pelo_portal_acha_a_mesma_camera()
    {
        // The argument chooses the connection: false connects to PipeWire directly, true goes
        // through the portal.
        using var direta = await PipeWireConnection.OpenAsync(false, default);
        using var portal = await PipeWireConnection.OpenAsync(true, default);
        var d = Assert.Single(direta.GetCameras(), x => x.NodeName == "standin_webcam");
        var p = Assert.Single(portal.GetCameras(), x => x.NodeName == "standin_webcam");
        Assert.True(p.UsePortal);
        Assert.Equal((d.Serial, d.Name), (p.Serial, p.Name));
        // The modes are compared in sequence with VideoCharacteristics.Equals, so only format,
        // size and rate must match, not labels.
        Assert.Equal(d.Formats.Select(f => f.Characteristics), p.Formats.Select(f => f.Characteristics));
    }
}
