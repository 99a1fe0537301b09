using Avalonia;
using Avalonia.Headless;
using Avalonia.VisualTree;

[assembly: AvaloniaTestApplication(typeof(IpcFlash.App.Tests.TestApp))]

namespace IpcFlash.App.Tests;

/// <summary>The program's App on the headless platform, drawn with Skia so frames can be read.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

    public static IEnumerable<T> All<T>(this Visual root) => root.GetVisualDescendants().OfType<T>();
}
