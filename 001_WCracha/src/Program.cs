/*
 * Dispatches on the first argument to command-line modes (sample export, icon, licence check,
 * camera tests, spreadsheet template and import dump, UI screenshots) and otherwise starts the
 * desktop app with the full argument list. Modes that render or open windows first call
 * BuildAvaloniaApp().SetupWithoutStarting(), and some also initialise Storage and Db. No desktop
 * lifetime runs in those modes, so the window-opening ones end the process with Environment.Exit.
 */
using System;
using System.Linq;
using Avalonia;
using SkiaSharp;
using Avalonia.Platform;
using WCracha.Models;
using WCracha.Services;

namespace WCracha;

class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Flags are matched exactly and case-sensitively. Each flag that reads args[1] first
        // checks for at least two arguments, and unrecognised input falls through to the GUI.
        if (args.Length >= 2 && args[0] == "--samples") return Samples(args[1]);
        if (args.Length >= 2 && args[0] == "--icon") { IconMaker.Write(args[1]); return 0; }
        if (args.Length >= 2 && args[0] == "--lic") {
            // Verificar returns either a licence or null with a reason. The mode prints the
            // outcome and exits with 0 in both cases.
            var (lf, motivo) = Licenca.Verificar(args[1]);
            Console.WriteLine(lf == null ? $"RECUSADA: {motivo}" : $"OK {lf.Cliente} {lf.EmitidaEm:dd/MM/yyyy}..{lf.Validade:dd/MM/yyyy} {lf.Empresa} {lf.Fone} {lf.Email}");
            return 0;
        }
        if (args.Length >= 1 && args[0] == "--camdlg") return CamDialogTest();
        if (args.Length >= 1 && args[0] == "--cam") return CamTest().GetAwaiter().GetResult();
        // gera o modelo de importação (planilha exemplo com todos os campos)
        if (args.Length >= 2 && args[0] == "--tpl") { ExcelTemplate.Write(args[1]); return 0; }
        // lista o que importaria de uma planilha (depuração)
        if (args.Length >= 2 && args[0] == "--xlsx") {
            var res = ExcelImport.Read(args[1]);
            foreach (var p in res.People) Console.WriteLine($"{p.Id}|{p.Nome}|{p.PrimeiroNome}|{p.CargoFuncao}|{p.Setor}|{p.DataAdmissao:dd/MM/yyyy}|{p.DataNasc:dd/MM/yyyy}|{p.Cpf}|{p.Rg}|{p.Pai}|{p.Mae}|{p.Validade:dd/MM/yyyy}|{p.CodBarra}|{p.Imprime}");
            foreach (var w in res.Warnings) Console.WriteLine("AVISO " + w);
            return 0;
        }
        if (args.Length >= 2 && args[0] == "--ui") return UiShots(args[1]);
        return BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    static int CamDialogTest()
    {
        // Pump stands in for a running app loop: for ms milliseconds it drains pending dispatcher
        // jobs, sleeping 20 ms between passes, so the dialog's UI work can progress.
        void Pump(int ms) { var fim = DateTime.Now.AddMilliseconds(ms); while (DateTime.Now < fim) { Avalonia.Threading.Dispatcher.UIThread.RunJobs(); System.Threading.Thread.Sleep(20); } }
        BuildAvaloniaApp().SetupWithoutStarting();
        var dlg = new Views.WebcamDialog(0.8);
        dlg.Show();
        var t = typeof(Views.WebcamDialog);
        // Reads the private _status TextBlock by reflection. If that field is renamed, GetField
        // returns null and the null-forgiving call throws.
        string St() => ((Avalonia.Controls.TextBlock)t.GetField("_status", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(dlg)!).Text ?? "";
        Pump(4000);
        Console.WriteLine("status: " + St());
        // Calls the private Capture and UsePhoto methods directly, as button clicks would. The 500
        // ms pump afterwards gives Result time to be set.
        t.GetMethod("Capture", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(dlg, null);
        Console.WriteLine("após capturar: " + St());
        t.GetMethod("UsePhoto", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(dlg, null);
        Pump(500);
        var outb = dlg.Result;
        if (outb == null) Console.WriteLine("Result = null");
        else { using var bmp = SkiaSharp.SKBitmap.Decode(outb); Console.WriteLine($"Result = {outb.Length} bytes, {bmp.Width}x{bmp.Height}"); }
        Environment.Exit(0);
        return 0;
    }

    static async System.Threading.Tasks.Task<int> CamTest()
    {
        var devs = new FlashCap.CaptureDevices().EnumerateDescriptors().ToList();
        Console.WriteLine($"{devs.Count} câmera(s)");
        foreach (var d in devs)
        {
            // Video for Windows devices are skipped.
            if (d.DeviceType == FlashCap.DeviceTypes.VideoForWindows) continue;
            Console.WriteLine($" - {d.Name}: {d.Characteristics.Length} modos");
            var fmts = d.Characteristics.Where(c => c.PixelFormat != FlashCap.PixelFormats.Unknown);
            // Keeps modes 640 to 1280 wide, puts JPEG first (true sorts before false when
            // descending), then prefers the widest. For example, given 1920 JPEG, 1280 YUYV and
            // 640 JPEG, the 1920 mode is filtered out and 640 JPEG wins.
            var pick = fmts
                .Where(c => c.Width <= 1280 && c.Width >= 640)
                .OrderByDescending(c => c.PixelFormat == FlashCap.PixelFormats.JPEG)
                .ThenByDescending(c => c.Width)
                .FirstOrDefault();
            if (pick == null) continue;
            int n = 0, ok = 0; string info = "";
            void OnFrame(FlashCap.PixelBufferScope b)
            {
                n++;
                // Frames are decoded only until one succeeds. A failure stores its message and the
                // next frame is tried, while n counts every frame.
                if (ok == 0) { try { using var bmp = SkiaSharp.SKBitmap.Decode(b.Buffer.ExtractImage()); if (bmp != null) { ok++; info = $"{bmp.Width}x{bmp.Height}"; } } catch (Exception ex) { info = ex.Message; } }
            }
            // The device captures for three seconds; the counters are printed only after it stops.
            using var dev = await d.OpenAsync(pick, OnFrame);
            await dev.StartAsync();
            await System.Threading.Tasks.Task.Delay(3000);
            await dev.StopAsync();
            Console.WriteLine($"   modo {pick.Width}x{pick.Height} {pick.PixelFormat}: {n} quadros, decodificou={ok} {info}");
        }
        return 0;
    }

    static int UiShots(string dir)
    {
        BuildAvaloniaApp().SetupWithoutStarting();
        Storage.Init();
        Db.Init();
        System.IO.Directory.CreateDirectory(dir);
        // The window size matches the 1380x860 render target used in Shot.
        var w = new MainWindow { Width = 1380, Height = 860 };
        w.Show();
        // alimenta lista e prévia
        var demo = Person.Exemplo();
        // Resetting Id before saving, and deleting the last listed row at the end, relies on the
        // saved demo appearing last in Db.List().
        demo.Id = 0;
        Db.Save(demo);
        // Unchecking and then rechecking guarantees a change notification, so the people view
        // reloads and shows the new row.
        w.NavPeople.IsChecked = false; w.NavPeople.IsChecked = true;
        Shot("1_pessoas");
        w.NavDesign.IsChecked = true;
        Shot("2_editor");
        // The cast assumes the Host is now showing a DesignerView. Elements 0 to 6 are selected
        // one at a time, with one screenshot each.
        for (int i = 0; i < 7; i++) { ((Views.DesignerView)w.Host.Content!).SelectIndex(i); Shot($"2_editor_el{i}"); }
        w.NavPrint.IsChecked = true;
        Shot("3_imprimir");
        w.NavAbout.IsChecked = true;
        Shot("4_sobre");
        Db.Delete(Db.List().Last().Id); // volta o banco ao que era
        Environment.Exit(0);
        return 0;

        // Jobs are drained before and after the layout pass so bindings and layout settle before
        // the window content is rendered to name.png.
        void Shot(string name)
        {
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            w.UpdateLayout();
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            var rtb = new Avalonia.Media.Imaging.RenderTargetBitmap(new Avalonia.PixelSize(1380, 860));
            rtb.Render(w.Content as Avalonia.Visual ?? w);
            rtb.Save(System.IO.Path.Combine(dir, name + ".png"));
        }
    }

    static int Samples(string dir)
    {
        // gera PNGs + PDF dos modelos para validação externa
        BuildAvaloniaApp().SetupWithoutStarting();
        Storage.Init();
        System.IO.Directory.CreateDirectory(dir);
        var p = Person.Exemplo();
        foreach (var t in Storage.LoadTemplates())
        {
            // The front face is always exported; a back face is exported with a _verso suffix only
            // when the template has one.
            Exporter.SavePng(t, false, p, System.IO.Path.Combine(dir, t.Name + ".png"), 150);
            if (t.HasBack) Exporter.SavePng(t, true, p, System.IO.Path.Combine(dir, t.Name + "_verso.png"), 150);
        }
        // Lays four copies of the sample person from the first template onto an A4 sheet PDF.
        Exporter.SavePdf(Storage.LoadTemplates()[0], new[] { p, p, p, p }, System.IO.Path.Combine(dir, "teste_a4.pdf"), PrintLayout.SheetA4, true, true, 300);
        return 0;
    }

    // Avalonia configuration, also used by the designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
