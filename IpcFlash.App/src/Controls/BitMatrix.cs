/*
 * Draws one byte as an 8×8 grid of square cells and lets a pointer press toggle one of its bits.
 * Every row reads the same Value, so all eight rows show the same pattern. Column x maps to bit
 * 7−x, so the leftmost column is the most significant bit.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Styling;

namespace IpcFlash.App.Controls;


/// <summary>8×8 editable bit matrix. Bit (7-col) = col x.</summary>
public sealed class BitMatrix : Control
{
    public static readonly StyledProperty<byte> ValueProperty =
        AvaloniaProperty.Register<BitMatrix, byte>(nameof(Value), defaultValue: (byte)0);

    static BitMatrix()
    {
        ValueProperty.Changed.AddClassHandler<BitMatrix>((m, _) => m.InvalidateVisual());
        PointerPressedEvent.AddClassHandler<BitMatrix>((m, e) => m.OnTap(e));
    }

    public byte Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    void OnTap(PointerPressedEventArgs e)
    {
        double cell = CellSize();
        var p = e.GetPosition(this);
        // The cell comes from truncating the position by the cell size. On a 160×160 control the
        // cells are 20 px, so a press at (45, 130) hits column 2 and toggles bit 5 (mask 0x20).
        // The row only bounds the hit.
        int x = (int)(p.X / cell), y = (int)(p.Y / cell);
        if (x is < 0 or > 7 || y is < 0 or > 7)
            return;
        Value ^= (byte)(1 << (7 - x));
        e.Handled = true;
    }

    double CellSize() => Math.Min(Bounds.Width, Bounds.Height) / 8d;

    public override void Render(DrawingContext ctx)
    {
        double cell = CellSize();
        var on = new SolidColorBrush(Color.Parse("#EEEEEC"));
        var off = new SolidColorBrush(new Color(14, 255, 255, 255));
        var grid = new Pen(new SolidColorBrush(new Color(28, 255, 255, 255)));
        for (int row = 0; row < 8; row++)
        {
            for (int x = 0; x < 8; x++)
            {
                var r = new Rect(x * cell, row * cell, cell - 1, cell - 1);
                ctx.FillRectangle((Value & (1 << (7 - x))) != 0 ? on : off, r);
                ctx.DrawRectangle(grid, r);
            }
        }

        ctx.DrawRectangle(grid, new Rect(0, 0, cell * 8 - 1, cell * 8 - 1));
    }
}
