/*
 * Runs the program's command-line modes in one of two ways. Modes needing no system platform run
 * in-process through Program.Main with console output captured. Modes that start Avalonia on the
 * system platform run as a separate dotnet process under xvfb-run. Each test checks the files and
 * text a mode produces. A picture file is also checked to come out of UiKit.PrepararFoto as a
 * reduced JPEG.
 */
using System.Diagnostics;
using SkiaSharp;
using WCracha.Views;
using Xunit;

namespace WCracha.Tests;

// Modos de linha de comando, como o programa é iniciado, e a foto vinda de arquivo.
public class ModosTests
{
    /// <summary>
    /// Each call makes a fresh temp folder prefixed wcr-, so runs do not share output.
    /// </summary>
    static string Tmp() => Directory.CreateTempSubdirectory("wcr-").FullName;

    // Roda o próprio WCracha.dll num processo à parte, sob o Xvfb (modos que configuram o
    // Avalonia da plataforma do sistema).
    static string Rodar(params string[] args)
    {
        var psi = new ProcessStartInfo("xvfb-run") { RedirectStandardOutput = true, RedirectStandardError = true };
        // -a lets xvfb-run pick a free display number, so concurrent runs do not collide.
        foreach (var a in new[] { "-a", "dotnet", typeof(Program).Assembly.Location }) psi.ArgumentList.Add(a);
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        // Stdout is read asynchronously while stderr is drained synchronously. Reading the pipes
        // one after the other could block the child once the unread pipe fills.
        var saida = p.StandardOutput.ReadToEndAsync();
        p.StandardError.ReadToEnd();
        // Two minutes at most; a nonzero exit code fails the run.
        Assert.True(p.WaitForExit(120_000));
        Assert.Equal(0, p.ExitCode);
        return saida.Result;
    }

    static string Executar(params string[] args)
    {
        var antes = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        // Console.Out is restored even when Main throws or returns nonzero, so later output
        // reaches the real console.
        try { Assert.Equal(0, Program.Main(args)); } finally { Console.SetOut(antes); }
        return sw.ToString();
    }

    [Fact]
    public void Lic_recusa_texto_que_nao_e_licenca()
    {
        Assert.Equal("RECUSADA: O texto informado não é uma licença.", Executar("--lic", "qualquer coisa").Trim());
    }

    [Fact]
    public void Tpl_e_depois_xlsx_mostra_a_pessoa_de_exemplo()
    {
        var f = Path.Combine(Tmp(), "modelo.xlsx");
        // --tpl writes a spreadsheet template holding one sample person. --xlsx then reads it back
        // as one line of pipe-separated fields.
        Executar("--tpl", f);
        var linhas = Executar("--xlsx", f).Trim().Split('\n');
        Assert.Equal("1|Maria Aparecida dos Santos|Maria|Analista Administrativo|Recursos Humanos|02/03/2020|14/05/1990|123.456.789-09|12.345.678-9|José dos Santos|Ana Aparecida dos Santos|31/12/2027|000123456789|True", linhas.Single().Trim());
    }

    [Fact]
    public void Samples_e_icon_gravam_as_imagens()
    {
        var dir = Tmp();
        Rodar("--samples", dir);
        Assert.True(File.Exists(Path.Combine(dir, "Clássico Vertical.png")));
        Assert.True(File.Exists(Path.Combine(dir, "Clássico Vertical_verso.png")));
        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(dir, "teste_a4.pdf"))[..4]);
        var ico = Path.Combine(dir, "app.png");
        Rodar("--icon", ico);
        // Five levels up from the output folder reaches the folder holding 001_WCracha. --icon
        // must reproduce its asset byte for byte.
        var asset = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "001_WCracha", "Assets", "app.png");
        Assert.Equal(File.ReadAllBytes(asset), File.ReadAllBytes(ico));
    }

    [Fact]
    public void Ui_grava_as_onze_capturas_de_tela()
    {
        var dir = Tmp();
        Rodar("--ui", dir);
        // Eleven screenshots are expected, and the About screen is rendered at 1380 x 860.
        Assert.Equal(11, Directory.GetFiles(dir, "*.png").Length);
        using var sobre = SKBitmap.Decode(Path.Combine(dir, "4_sobre.png"));
        Assert.Equal((1380, 860), (sobre.Width, sobre.Height));
    }

    [Fact]
    public void Camdlg_captura_e_usa_a_foto_da_webcam()
    {
        var saida = Rodar("--camdlg");
        // The output must name the capture device and report a 640x480 image.
        Assert.Contains("status: Stand-in Webcam", saida);
        Assert.Matches(@"Result = \d+ bytes, 640x480", saida);
    }

    [Fact]
    public void Foto_de_arquivo_vira_jpeg_de_no_maximo_960_px()
    {
        var f = Path.Combine(Tmp(), "grande.png");
        using (var b = new SKBitmap(2000, 1000))
        {
            b.Erase(SKColors.Red);
            using var s = File.OpenWrite(f);
            b.Encode(s, SKEncodedImageFormat.Png, 100);
        }
        // A 2000 x 1000 picture is scaled so the long side is 960 while keeping the 2:1 ratio,
        // giving 960 x 480.
        var jpg = UiKit.PrepararFoto(f)!;
        using var r = SKBitmap.Decode(jpg);
        Assert.Equal((960, 480), (r.Width, r.Height));
        // JPEG data begins with 0xFF.
        Assert.Equal(0xFF, jpg[0]);
    }
}
