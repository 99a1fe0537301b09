/*
 * Turns a connected flag into localized button text: Disconnect when true, Connect otherwise.
 */
using Avalonia.Data.Converters;

namespace IpcFlash.App;

public static class Converters
{
    public static readonly IValueConverter ConnectLabel =
        new FuncValueConverter<bool, string>(c => c ? IpcFlash.Core.Lang.L("Rozłącz", "Disconnect") : IpcFlash.Core.Lang.L("Połącz", "Connect"));
}
