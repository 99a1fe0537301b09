using System.Collections.Generic;
using System.Linq;
using Avalonia;

namespace IpcFlash.App.Controls;

/// <summary>One captured moment: its time and a value per channel.</summary>
public sealed record ScopeSample(double Time, float[] Values)
{
    public float this[int channel] => Values[channel];
}

/// <summary>The samples a scope plots, in time order.</summary>
public sealed class ScopeSamples : List<ScopeSample>
{
    public ScopeSamples() { }
    public ScopeSamples(IEnumerable<ScopeSample> samples) : base(samples) { }

    /// <summary>Lowest and highest value over all channels (0 when empty).</summary>
    public double Min => Count == 0 ? 0 : this.Min(s => s.Values.Min());
    public double Max => Count == 0 ? 0 : this.Max(s => s.Values.Max());
}

public sealed partial class ScopePanel
{
    public static readonly StyledProperty<ScopeSamples> SamplesProperty =
        AvaloniaProperty.Register<ScopePanel, ScopeSamples>(nameof(Samples), new ScopeSamples());

    /// <summary>The samples plotted; set a new collection to redraw.</summary>
    public ScopeSamples Samples { get => GetValue(SamplesProperty); set => SetValue(SamplesProperty, value); }
}
