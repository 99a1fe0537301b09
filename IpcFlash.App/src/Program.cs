/*
 * Starts the desktop app after applying an optional --lang argument, then sets the resulting
 * culture on this thread and as the default for new threads so formatting and UI text agree.
 */
using Avalonia;
using System.Globalization;

namespace IpcFlash.App;

static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        int i = Array.FindIndex(args, a => a.Equals("--lang", StringComparison.OrdinalIgnoreCase));
        // The flag match ignores case, and a trailing --lang with no value after it is ignored.
        if (i >= 0 && i + 1 < args.Length) IpcFlash.Core.Lang.Set(args[i + 1]);
        var c = IpcFlash.Core.Lang.Culture;
        CultureInfo.DefaultThreadCurrentCulture = c;
        CultureInfo.DefaultThreadCurrentUICulture = c;
        CultureInfo.CurrentCulture = c;
        CultureInfo.CurrentUICulture = c;

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
