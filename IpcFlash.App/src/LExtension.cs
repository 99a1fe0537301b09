using Avalonia.Markup.Xaml;
using IpcFlash.Core;

namespace IpcFlash.App;

/// <summary><c>{l:L 'polski','English'}</c>: the text of the current language.</summary>
public sealed class LExtension : MarkupExtension
{
    public LExtension() { }
    public LExtension(string pl, string en) { Pl = pl; En = en; }

    public string Pl { get; set; } = "";
    public string En { get; set; } = "";

    /// <summary>
    /// Returns a plain string, so the text is fixed when the markup loads.
    /// </summary>
    public override object ProvideValue(IServiceProvider serviceProvider) => Lang.L(Pl, En);
}
