/*
 * Plots per-channel traces against time inside fixed left and bottom margins, with eight labelled
 * grid rows, percentage ticks and either a time cursor or start/end minute labels. YLimits must
 * hold four positive numbers or nothing is drawn. For each channel not listed in HiddenIndices,
 * DataEnds limits which leading Samples are drawn. Every property, Samples included, triggers a
 * redraw.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;

namespace IpcFlash.App.Controls;

/// <summary>Scaled-peak plot: two channels × two rails against time with a time cursor.</summary>
public sealed partial class ScopePanel : Control
{
    /// <summary>
    /// Colours repeat every four channels, so channel 4 reuses channel 0's blue.
    /// </summary>
    static readonly Color[] Palette =
    [
        Color.Parse("#57B0F9"), Color.Parse("#8DE485"), Color.Parse("#EE9A1F"), Color.Parse("#F9B7CA")
    ];

    public static readonly StyledProperty<double[]> YLimitsProperty =
        AvaloniaProperty.Register<ScopePanel, double[]>(nameof(YLimits), [7.2 /*lastMax*/, 4 /*lastAvg*/,
            20 /*channels*/, 4]);
    public static readonly StyledProperty<double[]> DataEndsProperty =
        AvaloniaProperty.Register<ScopePanel, double[]>(nameof(DataEnds), []);
    public static readonly StyledProperty<int[]> HiddenIndicesProperty =
        AvaloniaProperty.Register<ScopePanel, int[]>(nameof(HiddenIndices), []);
    public static readonly StyledProperty<double> CursorTimeProperty =
        AvaloniaProperty.Register<ScopePanel, double>(nameof(CursorTime));
    public static readonly StyledProperty<bool> ShowCursorProperty =
        AvaloniaProperty.Register<ScopePanel, bool>(nameof(ShowCursor));
    public static readonly StyledProperty<double> MarginLeftProperty =
        AvaloniaProperty.Register<ScopePanel, double>(nameof(MarginLeft), 44);
    public static readonly StyledProperty<double> MarginBottomProperty =
        AvaloniaProperty.Register<ScopePanel, double>(nameof(MarginBottom), 20);

    static ScopePanel()
    {
        AffectsRender<ScopePanel>(YLimitsProperty, DataEndsProperty, HiddenIndicesProperty, CursorTimeProperty,
            ShowCursorProperty, MarginLeftProperty, MarginBottomProperty, SamplesProperty);
    }

    /// <summary>[lastMaxY, lastAvgY, maxChannelY, maxTimeX] — Y-axis upper bounds.</summary>
    public double[] YLimits { get => GetValue(YLimitsProperty); set => SetValue(YLimitsProperty, value); }

    /// <summary>Latest captured time per wire channel; drawn traces are limited to data present.</summary>
    public double[] DataEnds { get => GetValue(DataEndsProperty); set => SetValue(DataEndsProperty, value); }
    /// <summary>Wire channel indexes whose discrete checkbox is off.</summary>
    public int[] HiddenIndices { get => GetValue(HiddenIndicesProperty); set => SetValue(HiddenIndicesProperty, value); }

    public double CursorTime { get => GetValue(CursorTimeProperty); set => SetValue(CursorTimeProperty, value); }
    public bool ShowCursor { get => GetValue(ShowCursorProperty); set => SetValue(ShowCursorProperty, value); }
    public double MarginLeft { get => GetValue(MarginLeftProperty); set => SetValue(MarginLeftProperty, value); }
    public double MarginBottom { get => GetValue(MarginBottomProperty); set => SetValue(MarginBottomProperty, value); }

    public override void Render(DrawingContext ctx)
    {
        var limits = YLimits;
        if (limits is not { Length: 4 } || limits[0] <= 0 || limits[1] <= 0 || limits[2] <= 0 || limits[3] <= 0)
            return;

        double p = MarginLeft, pb = MarginBottom;
        var mutedText = new SolidColorBrush(Color.Parse("#C5C5C3"));
        var gridPen = new Pen(new SolidColorBrush(new Color(34, 255, 255, 255)));

        // y-axis grid/labels
        for (int r = 0; r < 8; r++)
        {
            // Row r sits r/7 of the way up from the baseline. With limits[0] = 7.2 the left labels
            // read 0, 1, 2.1, 3.1 … 7.2.
            double y = Bounds.Height - pb - (Bounds.Height - pb) * (r / 7.0);
            ctx.DrawLine(gridPen, new Point(p, y), new Point(Bounds.Width, y));
            ctx.DrawText(Text($"{limits[0] * r / 7:0.#}", mutedText, 9), new Point(p - 40, y - 6));
            // The right column scales limits[1] and limits[2] the same way; with the defaults 4
            // and 20, row 4 reads "2.3 / 11.4".
            ctx.DrawText(Text($"{limits[1] * r / 7:0.#} / {limits[2] * r / 7:0.#}",
                mutedText, 9), new Point(Bounds.Width - 46, y - 6));
        }

        // x-axis (%) + scaled time panel
        int xDiv = limits[3] <= 7200 ? 5 : 10;
        for (int m = 0; m <= xDiv; m++)
        {
            // Ticks split the width right of the margin into five steps (0–100 % in 20s) up to
            // limits[3] = 7200, and into ten above that.
            double x = p + (Bounds.Width - p) * (m / (double)xDiv);
            ctx.DrawText(Text($"{100 * m / xDiv}%", mutedText, 9), new Point(x - 10, Bounds.Height - pb));
        }
        // CursorTime is a 0..1 fraction of the width, as the cursor line uses it. Limits[3] = 1800
        // with the cursor at 0.5 reads 15 min.
        double minutes = 60 * limits[3] * CursorTime / 3600;

        // data
        for (int e = 0; e < Math.Min(DataEnds.Length, Samples.Count); e++)
        {
            if (HiddenIndices.Contains(e))
                continue;
            // limitKey picks which limits entry scales channels 0..3, based on Samples.Min and
            // Max. Channels 4 and up use limits[2], and channel 0 uses limits[0] × 1000 instead.
            double limitKey = Samples.Min < 4 ? Samples.Max < 4 ? Samples.Max : 1 : 2;
            double limitValue = e < 4 ? limits[(int)limitKey] : limits[2];
            // With the default limits[0] of 7.2, channel 0's full height is 7200.
            double lm = e == 0 ? limits[0] * 1000 : limitValue;

            int start = 0;
            // Start ends as the count of leading samples with Time at or before DataEnds[e]. The
            // scan stops at the first later sample.
            while (start < Samples.Count && DataEnds[e] >= 0 && Samples[start].Time <= DataEnds[e])
                start++;
            if (start == 0 || Samples[0].Time > DataEnds[e] || DataEnds[e] < 0)
                continue;
            var pen = new Pen(new SolidColorBrush(Palette[e % Palette.Length]), 2.2)
            { LineJoin = PenLineJoin.Round, LineCap = PenLineCap.Round };

            // Each sample is joined to the bottom-left origin and, from the second on, to its
            // predecessor. Values above lm clip to the top, and x is Time as a fraction of
            // limits[3].
            for (int n = 0; n < start; n++)
            {
                double ex = p + (Bounds.Width - p) * (Samples[n].Time / limits[3]);
                double ey = Bounds.Height - pb - (Bounds.Height - pb) * (Math.Min((float)lm, Samples[n][e]) / lm);
                ctx.DrawLine(pen, new Point(p, Bounds.Height - pb), new Point(ex, ey));
                if (start > 1 && n > 0)
                    ctx.DrawLine(pen, new Point(ex, ey), new Point(p + (Bounds.Width - p) * (Samples[n - 1].Time
                        / limits[3]),
                        Bounds.Height - pb - (Bounds.Height - pb) * (Math.Min((float)lm,
                                Samples[n - 1][e]) / lm)));
            }

            double px = p + (Bounds.Width - p) * (DataEnds[e] / limits[3]);
            // Shows the last drawn sample with two decimals and trailing zeros trimmed, so 3.50
            // reads "3.5" and 2.00 reads "2". The x position is pulled left to stay 64 px inside
            // the right edge.
            ctx.DrawText(Text($"{Samples[start - 1][e]:F2}".TrimEnd('0').TrimEnd('.')
                                  + (e == 0 ? " V" : " mV"),
                                  mutedText, 9), new Point(Math.Min(px, Bounds.Width - 64),
                                                           Bounds.Height - pb - (Bounds.Height - pb)
                                                           * (Math.Min((float)lm, Samples[start - 1][e]) / lm)));
        }

        // cursor + time readout
        if (ShowCursor)
        {
            var cursor = new SolidColorBrush(new Color(196, 255, 255, 255));
            // Runs from pb below the top down to the baseline, with the readout above it clamped
            // like the value labels.
            double ix = p + (Bounds.Width - p) * CursorTime;
            ctx.DrawLine(new Pen(cursor), new Point(ix, pb), new Point(ix, Bounds.Height - pb));
            ctx.DrawText(Text($"{minutes:0.##} min", new SolidColorBrush(Color.Parse("#EEEEEC"), 0.93), 9),
                new Point(Math.Min(ix, Bounds.Width - 64), pb - 8));
        }
        else
        {
            ctx.DrawText(Text("0 min", mutedText, 9), new Point(p, pb - 8));
            // For example, limits[3] = 3600 labels the right end "60 min".
            ctx.DrawText(Text($"{limits[3] / 60} min", mutedText, 9), new Point(Bounds.Width - 46, pb - 8));
        }
    }

    /// <summary>
    /// Culture passed to every FormattedText that Text builds.
    /// </summary>
    static System.Globalization.CultureInfo Invariant = System.Globalization.CultureInfo.InvariantCulture;
    static FormattedText Text(string s, IBrush brush, double size) => new(
        s, Invariant, FlowDirection.LeftToRight, new Typeface("Segoe UI"), size, brush);
}
