/*
 * Edits a piecewise-linear curve of ramp against temperature inside a fixed-margin plot area,
 * drawing grid, axes, the joining line and a captioned knob per point in Points list order. A
 * press on a knob stores its index in _drag and captures the pointer. A double press on empty plot
 * space adds a point, re-sorts by temperature, pins the end points to 0 and XMax, and raises
 * Changed.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;

namespace IpcFlash.App.Controls;

public sealed record CurvePoint(double Temp, int Ramp, double Scale);

/// <summary>CCC temperature→ramp curve: draggable points, double-tap empty space to add.</summary>
public sealed partial class CurveEditor : Control
{
    public static readonly StyledProperty<double> XMaxProperty =
        AvaloniaProperty.Register<CurveEditor, double>(nameof(XMax), 90);
    public static readonly StyledProperty<int> YMaxProperty =
        AvaloniaProperty.Register<CurveEditor, int>(nameof(YMax), 480);

    static CurveEditor()
    {
        AffectsRender<CurveEditor>(XMaxProperty, YMaxProperty);
        PointerPressedEvent.AddClassHandler<CurveEditor>((e, ev) => e.OnPointerPressed(ev));
    }

    public double XMax { get => GetValue(XMaxProperty); set => SetValue(XMaxProperty, value); }
    public int YMax { get => GetValue(YMaxProperty); set => SetValue(YMaxProperty, value); }

    /// <summary>
    /// Margins are 36 px left for ramp labels, 8 right, 8 top and 24 below for temperature labels.
    /// Max(1, …) keeps the size positive on a tiny control, so the scaling divisions never divide
    /// by zero.
    /// </summary>
    Rect Panel => new(36, 8, Math.Max(1, Bounds.Width - 44), Math.Max(1, Bounds.Height - 32));
    /// <summary>
    /// With a 300 px panel and XMax 90, temperature 45 lands at 36 + 0.5 × 300 = 186. PxY flips the
    /// axis so ramp 0 sits on the bottom edge.
    /// </summary>
    double PxX(double v) => Panel.X + v / XMax * Panel.Width;
    double PxY(double v) => Panel.Y + (1 - v / YMax) * Panel.Height;

    public override void Render(DrawingContext ctx)
    {
        var accent = new SolidColorBrush(Color.Parse("#57B0F9"));
        var text = new SolidColorBrush(Color.Parse("#EEEEEC"));
        var dim = new SolidColorBrush(new Color(90, 255, 255, 255));
        var gridPen = new Pen(new SolidColorBrush(new Color(20, 255, 255, 255)));
        var axisPen = new Pen(new SolidColorBrush(new Color(64, 255, 255, 255)), 1.4);
        var linePen = new Pen(accent, 1.8);
        var knobPen = new Pen(new SolidColorBrush(Color.FromRgb(18, 18, 18)));
        var labels = new FormattedText("ramp\n(mV)", System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI"), 9, dim);
        ctx.DrawText(labels, new Point(Panel.X + 4, Panel.Y));
        ctx.DrawText(FormattedText("temp (°C)", dim, 9),
            new Point(Panel.X + Panel.Width / 2 - 25, Panel.Y + Panel.Height + 2));

        // The step is YMax / 10 in integer maths, so YMax 480 labels 0, 48, … 480.
        for (int v = 0; v <= YMax; v += YMax / 10)
        {
            ctx.DrawLine(gridPen, new Point(Panel.X, PxY(v)), new Point(Panel.Right, PxY(v)));
            ctx.DrawText(FormattedText(v.ToString(), dim, 9), new Point(Panel.X - 30, PxY(v) - 6));
        }

        for (double v = 0; v <= XMax; v += 10)
        {
            // Multiples of 30 get the stronger axis pen and no label, so with XMax 90 only 10, 20,
            // 40, 50, 70 and 80 are numbered.
            bool major = v % 30 == 0;
            ctx.DrawLine(major ? axisPen : gridPen, new Point(PxX(v), Panel.Y),
                new Point(PxX(v), Panel.Bottom));
            if (!major)
                ctx.DrawText(FormattedText(v.ToString(), dim, 9), new Point(PxX(v) - 4, Panel.Bottom + 2));
        }

        var geom = new PathGeometry();
        var figure = new PathFigure { StartPoint = new Point(PxX(Points[0].Temp), PxY(Points[0].Ramp)), IsClosed = false };
        for (int i = 1; i < Points.Count; i++)
            figure.Segments!.Add(new LineSegment { Point = new Point(PxX(Points[i].Temp), PxY(Points[i].Ramp)) });
        geom.Figures!.Add(figure);
        ctx.DrawGeometry(null, linePen, geom);

        var medium = new SolidColorBrush(Color.Parse("#C5C5C3"));
        for (int i = 0; i < Points.Count; i++)
        {
            var p = new Point(PxX(Points[i].Temp), PxY(Points[i].Ramp));
            // The knob at index _drag is filled with the accent colour. Its caption is centred in
            // an 80 px box 26 px above the knob.
            ctx.DrawEllipse(i == _drag ? accent : medium, knobPen, p, 5, 5);
            var label = new FormattedText($"{Points[i].Temp}°/ramp {Points[i].Ramp}",
                System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 9, text)
            {
                TextAlignment = TextAlignment.Center, MaxTextWidth = 80
            };
            ctx.DrawText(label, new Point(p.X - 40, p.Y - 26));
        }
    }

    static FormattedText FormattedText(string s, IBrush brush, double size) => new(
        s, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
        new Typeface("Segoe UI"), size, brush);

    double ToTemp(double px) => Math.Clamp((px - Panel.X) / Panel.Width, 0, 1) * XMax;
    double ToRamp(double py) => Math.Clamp((1 - (py - Panel.Y) / Panel.Height), 0, 1) * YMax;

    void OnPointerPressed(PointerPressedEventArgs e)
    {
        var p = e.GetPosition(this);
        if (!Panel.Contains(p))
            return;
        // A knob is hit within a 9 px box, checked in list order, so the lower index wins where
        // knobs overlap. A hit starts a drag and adds nothing.
        for (int i = 0; i < Points.Count; i++)
        {
            var k = new Point(PxX(Points[i].Temp), PxY(Points[i].Ramp));
            if (Math.Abs(k.X - p.X) <= 9 && Math.Abs(k.Y - p.Y) <= 9)
            {
                _drag = i;
                e.Pointer.Capture(this);
                e.Handled = true;
                return;
            }
        }

        if (e.ClickCount == 2)
        {
            // Temperature is rounded and ramp truncated, so a press mapping to 41.6 °C and 233.9
            // becomes (42, 233, 1.0). Sorting keeps the line drawn left to right.
            Points.Add(new CurvePoint(Math.Round(ToTemp(p.X)), (int)ToRamp(p.Y), 1.0));
            Points.Sort((a, b) => a.Temp.CompareTo(b.Temp));
        }
        else
        {
            // A single click on empty space adds nothing; only a double-tap does.
            return;
        }

        MoveEdges();
        Changed?.Invoke();
        e.Handled = true;
    }

    /// <summary>
    /// Keeps both ramps but moves the end points to the axis ends, so after an addition the curve
    /// spans 0 to XMax.
    /// </summary>
    void MoveEdges()
    {
        Points[0] = Points[0] with { Temp = 0 };
        Points[^1] = Points[^1] with { Temp = XMax };
    }
}
