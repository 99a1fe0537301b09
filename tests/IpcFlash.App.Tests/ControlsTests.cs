/*
 * Headless Avalonia tests for custom controls. Each test hosts the control in a window, drives it
 * with rendering or simulated mouse input, and then checks captured pixels or the control's state.
 * Count measures a drawn series by counting pixels near its colour.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using IpcFlash.App.Controls;

namespace IpcFlash.App.Tests;

public class ControlsTests
{
    /// <summary>
    /// RunJobs lets layout and the first render finish before the caller captures a frame or sends
    /// input.
    /// </summary>
    static Window Host(Control c, double w, double h)
    {
        var win = new Window { Width = w, Height = h, Content = c };
        win.Show();
        Dispatcher.UIThread.RunJobs();
        return win;
    }

    /// <summary>Counts pixels of the frame close to the given colour (either byte order of red and blue).</summary>
    static int Count(WriteableBitmap frame, byte r, byte g, byte b)
    {
        using var fb = frame.Lock();
        int n = 0;
        unsafe
        {
            for (int y = 0; y < fb.Size.Height; y++)
            {
                var row = (byte*)fb.Address + y * fb.RowBytes;
                for (int x = 0; x < fb.Size.Width; x++)
                {
                    byte* p = row + 4 * x;
                    // Green must be within 11; red and blue may be swapped, so BGRA and RGBA
                    // frames both count.
                    if (Math.Abs(p[1] - g) < 12 && (Near(p[0], r) && Near(p[2], b) || Near(p[0], b) && Near(p[2], r))) n++;
                }
            }
        }
        return n;
    }

    static bool Near(byte a, byte b) => Math.Abs(a - b) < 12;

    [AvaloniaFact]
    public void ScopePanel_PlotsTheSamplesUpToTheChannelEnd()
    {
        var scope = new ScopePanel { DataEnds = [3] };
        var win = Host(scope, 400, 200);
        // No samples yet, so none of the blue trace is drawn.
        Assert.Equal(0, Count(win.CaptureRenderedFrame()!, 0x57, 0xB0, 0xF9));
        scope.Samples = new ScopeSamples(Enumerable.Range(0, 5).Select(t => new ScopeSample(t, [1000f * t])));
        Dispatcher.UIThread.RunJobs();
        Assert.True(Count(win.CaptureRenderedFrame()!, 0x57, 0xB0, 0xF9) > 100);
        // A fifth channel takes its colour from the start of the palette again.
        scope.HiddenIndices = [0];
        // Channel 0 is hidden and the first four channels are flat zero, leaving the fifth channel
        // to draw the rising line.
        scope.DataEnds = [3, 3, 3, 3, 3];
        scope.Samples = new ScopeSamples(Enumerable.Range(0, 5).Select(t => new ScopeSample(t, [0, 0, 0, 0, 10f * t])));
        Dispatcher.UIThread.RunJobs();
        Assert.True(Count(win.CaptureRenderedFrame()!, 0x57, 0xB0, 0xF9) > 100);
    }

    [AvaloniaFact]
    public void CurveEditor_DragsAKnobAndReportsTheChange()
    {
        var editor = new CurveEditor { Width = 300, Height = 200 };
        editor.Points.Insert(1, new CurvePoint(45, 240, 1.0));
        var win = Host(editor, 300, 200);
        int changed = 0;
        editor.Changed += () => changed++;
        // Panel (36, 8, 256, 168): 45 °C → x 164, ramp 240 → y 92.
        win.MouseDown(new Point(164, 92), MouseButton.Left);
        win.MouseMove(new Point(100, 50));
        // Changed is not raised while dragging, only once the button is released.
        Assert.Equal(0, changed);
        win.MouseUp(new Point(100, 50), MouseButton.Left);
        Assert.Equal(1, changed);
        Assert.Equal(22, editor.Points[1].Temp);
        Assert.Equal(360, editor.Points[1].Ramp);
        // Past the last point the knob stays at that point's temperature.
        win.MouseDown(new Point(100, 50), MouseButton.Left);
        win.MouseMove(new Point(299, 50));
        win.MouseUp(new Point(299, 50), MouseButton.Left);
        Assert.Equal(90, editor.Points[1].Temp);
        // A single click on empty space adds no point.
        win.MouseDown(new Point(150, 150), MouseButton.Left);
        win.MouseUp(new Point(150, 150), MouseButton.Left);
        // The count of 3 is the two initial points plus the one inserted at index 1.
        Assert.Equal(3, editor.Points.Count);
    }

    [AvaloniaFact]
    public void BitMatrix_TapFlipsTheColumnsBit()
    {
        var m = new BitMatrix { Width = 160, Height = 160 };
        var win = Host(m, 160, 160);
        win.MouseDown(new Point(45, 130), MouseButton.Left);
        Assert.Equal(0x20, m.Value);
        // A tap at another height in the same column clears the bit again, so only the x position
        // selects the bit.
        win.MouseDown(new Point(45, 10), MouseButton.Left);
        Assert.Equal(0x00, m.Value);
    }
}
