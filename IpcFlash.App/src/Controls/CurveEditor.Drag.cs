using System;
using System.Collections.Generic;
using Avalonia.Input;

namespace IpcFlash.App.Controls;

public sealed partial class CurveEditor
{
    /// <summary>Curve points in temperature order; the first sits at 0 °C and the last at XMax.</summary>
    public List<CurvePoint> Points { get; } = [new(0, 100, 1.0), new(90, 100, 1.0)];

    /// <summary>Index of the knob being dragged, -1 when none.</summary>
    int _drag = -1;

    /// <summary>Raised after a point was added or a drag ended.</summary>
    public event Action? Changed;

    /// <summary>Moves the dragged knob, keeping it between its neighbours' temperatures and the ends pinned.</summary>
    protected override void OnPointerMoved(PointerEventArgs e)
    {
        base.OnPointerMoved(e);
        if (_drag < 0) return;
        var p = e.GetPosition(this);
        double lo = _drag > 0 ? Points[_drag - 1].Temp : 0, hi = _drag < Points.Count - 1 ? Points[_drag + 1].Temp : XMax;
        Points[_drag] = Points[_drag] with { Temp = Math.Clamp(Math.Round(ToTemp(p.X)), lo, hi), Ramp = (int)ToRamp(p.Y) };
        MoveEdges();
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        if (_drag < 0) return;
        _drag = -1;
        e.Pointer.Capture(null);
        InvalidateVisual();
        Changed?.Invoke();
    }
}
