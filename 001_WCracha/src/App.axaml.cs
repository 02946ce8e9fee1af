/*
 * The Avalonia application that Program.BuildAvaloniaApp configures: Fluent theme from App.axaml;
 * on framework start the data folders and the database are prepared, then the main window opens
 * (the same order as Program.UiShots).
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using WCracha.Services;

namespace WCracha;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            Storage.Init();
            Db.Init();
            desktop.MainWindow = new MainWindow();
        }
        base.OnFrameworkInitializationCompleted();
    }
}
