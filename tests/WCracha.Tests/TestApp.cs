using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(WCracha.Tests.TestApp))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WCracha.Tests;

// App do programa sobre a plataforma headless, com desenho real pelo Skia.
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .WithInterFont();
}
