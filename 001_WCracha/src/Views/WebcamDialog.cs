/*
 * Runs a live webcam preview and lets the user freeze one frame as the badge photo. The FlashCap
 * frame callback runs off the UI thread and stores each new encoded frame in _latest under _lock.
 * A 40 ms DispatcherTimer takes that frame, decodes it into the preview and keeps it in _lastShown.
 * Capture copies the newest frame, or else the one on screen, into _frozen, which stops preview
 * updates. Retake clears _frozen, and UsePhoto passes it to UiKit.PrepararFotoBytes, keeps the
 * output in Result and closes the window.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using FlashCap;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace WCracha.Views;

/// <summary>Captura uma foto pela webcam (via FlashCap), com uma guia de enquadramento
/// de retrato na proporção da foto do crachá.</summary>
public class WebcamDialog : Window
{
    /// <summary>
    /// Set only by a successful UsePhoto, so it stays null when the dialog is cancelled or closed
    /// without a photo.
    /// </summary>
    public byte[]? Result { get; private set; }          // foto pronta para entrar no crachá

    readonly ComboBox _devices = new() { MinWidth = 260 };
    readonly Image _preview = new() { Stretch = Stretch.Uniform };
    readonly TextBlock _status = new() { Foreground = new SolidColorBrush(UiKit.Muted), TextWrapping = TextWrapping.Wrap };
    readonly CheckBox _mirror = new() { Content = "Espelhar a visualização", IsChecked = true };
    readonly CheckBox _guide = new() { Content = "Guia de enquadramento", IsChecked = true };
    readonly Button _capture, _retake, _use;
    readonly Border _guideBox;

    /// <summary>
    /// Kept in the same order as the names shown in _devices, so the combo's SelectedIndex indexes
    /// straight into this list.
    /// </summary>
    List<CaptureDeviceDescriptor> _list = new();
    CaptureDevice? _device;
    /// <summary>
    /// Guards _latest, which the capture callback writes and ShowLatest and Capture read on the UI
    /// thread.
    /// </summary>
    readonly object _lock = new();
    /// <summary>
    /// _latest holds the newest encoded frame not yet shown. _frozen holds the captured frame, and
    /// while it is non-null the live preview is paused.
    /// </summary>
    byte[]? _latest, _frozen;
    readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(40) };   // ~25 quadros/s na tela
    /// <summary>
    /// True while ItemsSource is replaced, so the SelectionChanged that this triggers does not open
    /// a device.
    /// </summary>
    bool _opening;
    byte[]? _lastShown;

    /// <summary>
    /// photoAspect is the guide's width divided by its height; the default 0.8 gives a 4:5 portrait
    /// frame.
    /// </summary>
    public WebcamDialog(double photoAspect = 0.8)
    {
        Title = "Capturar foto pela webcam";
        Width = 760; Height = 700; MinWidth = 560; MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // ---- prévia ----
        var stage = new Grid { Background = Brushes.Black, MinHeight = 320 };
        stage.Children.Add(_preview);
        _guideBox = new Border { BorderBrush = new SolidColorBrush(Color.Parse("#E6FFFFFF"), 1), BorderThickness = new Thickness(2),
            CornerRadius = new CornerRadius(10), HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false, Background = Brushes.Transparent };
        stage.Children.Add(_guideBox);
        // guia cabe na área disponível mantendo a proporção de retrato
        stage.SizeChanged += (_, e) =>
        {
            // The guide takes 86% of whichever side limits it. On a 700×500 stage: min(430, 752.5)
            // = 430 high, 344 wide. On a 400×600 stage: min(516, 430) = 430, so 344 wide, which is
            // 86% of the width.
            var h = Math.Min(e.NewSize.Height * 0.86, e.NewSize.Width * 0.86 / photoAspect);
            // The floor of 10 keeps the size positive while the stage is still tiny or zero-sized.
            _guideBox.Height = Math.Max(10, h);
            _guideBox.Width = Math.Max(10, h * photoAspect);
        };
        // A checked guide still stays hidden while a frame is frozen.
        _guide.IsCheckedChanged += (_, _) => _guideBox.IsVisible = _guide.IsChecked == true && _frozen is null;

        // ---- comandos ----
        _capture = UiKit.Btn("📷  Capturar", Capture, "Tira a foto (também: barra de espaço)", true);
        _capture.Padding = new Thickness(22, 10);
        _retake = UiKit.Btn("Tirar outra", Retake); _retake.IsVisible = false;
        _use = UiKit.Btn("✓  Usar esta foto", UsePhoto, primary: true); _use.IsVisible = false;
        _use.Padding = new Thickness(22, 10);
        var cancel = UiKit.Btn("Cancelar", () => Close());

        var top = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Margin = new Thickness(0, 0, 0, 10) };
        top.Children.Add(UiKit.Label("Câmera", 12, bold: true));
        top.Children.Add(_devices);
        top.Children.Add(UiKit.Btn("Atualizar", () => _ = LoadDevices(), "Procurar câmeras novamente"));
        top.Children.Add(_mirror);
        top.Children.Add(_guide);

        var bottom = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
        bottom.Children.Add(_capture); bottom.Children.Add(_retake); bottom.Children.Add(_use); bottom.Children.Add(cancel);

        var root = new DockPanel { Margin = new Thickness(18) };
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        var foot = new StackPanel { Spacing = 4 };
        foot.Children.Add(bottom);
        foot.Children.Add(_status);
        DockPanel.SetDock(foot, Dock.Bottom);
        root.Children.Add(foot);
        root.Children.Add(new Border { Child = stage, CornerRadius = new CornerRadius(10), ClipToBounds = true });
        Content = root;

        // Index -1 (an empty list) and repopulation during LoadDevices are ignored.
        _devices.SelectionChanged += async (_, _) => { if (_devices.SelectedIndex >= 0 && !_opening) await Open(_list[_devices.SelectedIndex]); };
        // Mirroring is only a render transform. The bytes in _frozen, and so Result, are not
        // flipped.
        _mirror.IsCheckedChanged += (_, _) => _preview.RenderTransform = _mirror.IsChecked == true ? new ScaleTransform(-1, 1) : null;
        _preview.RenderTransformOrigin = RelativePoint.Center;
        // Set by hand to match the initial IsChecked = true of _mirror.
        _preview.RenderTransform = new ScaleTransform(-1, 1);
        _timer.Tick += (_, _) => ShowLatest();
        Opened += async (_, _) => await LoadDevices();
        // The timer stops first, so no tick decodes while the device is released.
        Closed += async (_, _) => { _timer.Stop(); await CloseDevice(); };
        // Space captures only in live mode with an open camera, and the key is marked handled.
        KeyDown += (_, e) => { if (e.Key == Key.Space && _frozen is null && _capture.IsEnabled) { Capture(); e.Handled = true; } };
    }

    // ---- dispositivos / abertura ----
    async Task LoadDevices()
    {
        try
        {
            await CloseDevice();
            // Descriptors with no characteristics have no mode to open, so they are dropped.
            var list = new CaptureDevices().EnumerateDescriptors().Where(d => d.Characteristics.Length > 0).ToList();
            var video = list.Where(d => d.DeviceType != DeviceTypes.VideoForWindows).ToList();   // deixa de fora as do Video for Windows, se houver outras
            // Falls back to every device when only Video for Windows ones exist. Duplicate names
            // keep their first descriptor.
            _list = (video.Count > 0 ? video : list).GroupBy(d => d.Name).Select(g => g.First()).ToList();
            _opening = true;
            _devices.ItemsSource = _list.Select(d => d.Name).ToList();
            _opening = false;
            // Disabling Capture also blocks the space-bar shortcut.
            if (_list.Count == 0) { _status.Text = "Nenhuma webcam encontrada. Verifique se está conectada e se o Windows permite que aplicativos de desktop usem a câmera (Configurações → Privacidade → Câmera)."; _capture.IsEnabled = false; return; }
            // Selecting the first entry lets the SelectionChanged handler open it.
            _devices.SelectedIndex = 0;
        }
        catch (Exception ex) { _status.Text = "Não foi possível listar as câmeras: " + ex.Message; _capture.IsEnabled = false; }
    }

    async Task Open(CaptureDeviceDescriptor d)
    {
        await CloseDevice();
        _status.Text = "Abrindo a câmera…";
        try
        {
            // prefere larguras entre 640 e 1280; senão, o maior modo disponível
            var chars = d.Characteristics.Where(c => c.PixelFormat != PixelFormats.Unknown).ToList();
            // With modes 1920 MJPEG, 1280 YUYV and 640 UYVY, the range keeps 1280 and 640, and the
            // UYVY preference picks 640. With no mode in range, the widest one wins. With no
            // known-format mode at all, First throws and the catch below reports it.
            var pick = chars.Where(c => c.Width <= 1280 && c.Width >= 640).OrderByDescending(c => c.PixelFormat == PixelFormats.UYVY).ThenByDescending(c => c.Width).ThenByDescending(c => (double)c.FramesPerSecond).FirstOrDefault()
                       ?? chars.OrderByDescending(c => c.Width).First();
            _device = await d.OpenAsync(pick, bufferScope =>
            {
                // Each new frame overwrites the last, so only the newest is kept. Frames that fail
                // to extract are dropped.
                try { var b = bufferScope.Buffer.ExtractImage(); lock (_lock) _latest = b; } catch { }
            });
            await _device.StartAsync();
            // Capture is enabled only after StartAsync succeeds.
            _capture.IsEnabled = true;
            _status.Text = $"{d.Name} · {pick.Width}×{pick.Height}. Posicione a pessoa dentro da guia e clique em Capturar.";
            _timer.Start();
        }
        catch (Exception ex)
        {
            _capture.IsEnabled = false;
            _status.Text = "Não foi possível abrir a câmera (ela pode estar em uso por outro programa ou bloqueada pela privacidade do Windows): " + ex.Message;
        }
    }

    async Task CloseDevice()
    {
        // Clearing _latest and _lastShown keeps a stale frame from the previous camera from being
        // captured. Stop and Dispose errors are swallowed so closing always finishes.
        var dev = _device; _device = null;
        lock (_lock) _latest = _lastShown = null;
        if (dev != null)
        {
            try { await dev.StopAsync(); } catch { }
            try { dev.Dispose(); } catch { }
        }
    }

    void ShowLatest()
    {
        // Leaves the captured frame on screen.
        if (_frozen != null) return;
        byte[]? b;
        // Taking and clearing the frame means each frame is decoded once, and ticks with no new
        // frame do nothing.
        lock (_lock) { b = _latest; _latest = null; }
        if (b is null) return;
        // A frame that fails to decode is skipped, and the previous image stays.
        try { using var ms = new MemoryStream(b); _preview.Source = new Bitmap(ms); _lastShown = b; } catch { }
    }

    void Capture()
    {
        byte[]? b;
        // Reads without clearing, so the preview's next tick is unaffected. With no new frame since
        // the last tick, the frame on screen is taken.
        lock (_lock) b = _latest ?? _lastShown;
        if (b is null) { _status.Text = "Ainda não chegou nenhum quadro da câmera. Aguarde um instante."; return; }
        _frozen = b;
        try { using var ms = new MemoryStream(b); _preview.Source = new Bitmap(ms); } catch { }
        _capture.IsVisible = false; _retake.IsVisible = true; _use.IsVisible = true;
        _guideBox.IsVisible = false;
        _status.Text = "Foto capturada. Clique em “Usar esta foto” ou tire outra.";
    }

    void Retake()
    {
        // The preview resumes on the next tick that brings a new frame.
        _frozen = null; _lastShown = null;
        _capture.IsVisible = true; _retake.IsVisible = false; _use.IsVisible = false;
        _guideBox.IsVisible = _guide.IsChecked == true;
        _status.Text = "Posicione a pessoa dentro da guia e clique em Capturar.";
    }

    void UsePhoto()
    {
        if (_frozen is null) return;
        // The window closes only after the photo is prepared. On an exception it stays open and
        // Result is unchanged.
        try { Result = UiKit.PrepararFotoBytes(_frozen); Close(); }
        catch (Exception ex) { _status.Text = "Não foi possível processar a foto: " + ex.Message; }
    }
}
