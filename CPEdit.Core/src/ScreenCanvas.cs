/*
 * ScreenOp and ScreenRecord describe a parsed screen, and their ToString and Title give Polish
 * labels for display. ScreenCanvas renders images and text into a 400×240 RGBA buffer. The buffer
 * starts filled with palette colour 2, and every pixel write is clipped through Put. Each draw
 * call also appends a ScreenElement with its box, op index and descriptor, so callers can map
 * drawn areas back to ops.
 */
namespace CPEdit.Core;

public sealed record ScreenOp(ScreenOpKind Kind, byte Op, int X, int Y, int Arg, byte[] Bytes)
{
    public override string ToString() => Kind switch
    {
        ScreenOpKind.Flag => $"makro {Op - 13} (0x{Op:X2})",
        ScreenOpKind.Param => Op switch { 0x04 => $"kolor {Arg}", 0x0C => $"wyrównanie {Arg}", 0x06 => $"callback {Arg}", 0x03 => $"tryb  {Arg}", _ => $"op{Op:X2}  {Arg}" },
        ScreenOpKind.Image => $"obraz ({X},{Y}) #{Arg}",
        ScreenOpKind.Text => $"tekst ({X},{Y}) \"{ClusterText.Decode(Bytes)}\"",
        ScreenOpKind.Macro => $"makro {Arg}",
        ScreenOpKind.Rect => $"{(Op == 0x09 ? "prostokąt" : "ramka")} ({X},{Y})–({Arg >> 16},{Arg & 0xFFFF})",
        ScreenOpKind.Other => $"op{Op:X2}  [{Convert.ToHexString(Bytes)}]",
        _ => $"dyn   ({X},{Y}) [{Convert.ToHexString(Bytes)}]",
    };
}

public sealed class ScreenRecord
{
    public required uint Address { get; init; }
    public int Language { get; init; } = -1;
    public int Index { get; init; } = -1;
    public required uint Parent { get; init; }
    public required List<ScreenOp> Ops { get; init; }
    public bool PreFl { get; init; }
    public byte HeaderFlags { get; init; }

    /// <summary>
    /// Addresses below Firmware.ExtBase are labelled as main, and all others as external.
    /// </summary>
    public string Where => Address < Firmware.ExtBase ? "główny" : "zewn.";
    public string? TitleText { get; set; }
    /// <summary>
    /// The title is TitleText if it is set. Otherwise it is the first three non-empty decoded texts
    /// joined together, and if there are none, a placeholder that depends on whether any dynamic
    /// text ops exist.
    /// </summary>
    public string Title => TitleText is not null ? TitleText
        : Ops.Where(o => o.Kind == ScreenOpKind.Text)
            .Select(o => ClusterText.Decode(o.Bytes).Trim()).Where(s => s.Length > 0).ToList() is { Count: > 0 } t
            ? string.Join(" · ", t.Take(3))
            : Ops.Any(o => o.Kind == ScreenOpKind.DynText) ? "(tekst dynamiczny)" : "(bez tekstu)";
    public IEnumerable<int> ImageIndices => Ops.Where(o => o.Kind == ScreenOpKind.Image).Select(o => o.Arg);
}

public sealed record ScreenElement(ScreenOpKind Kind, int X, int Y, int W, int H, string Label, int OpIndex, uint Descriptor);

/// <summary>400×240 software render of the display operations. Each drawn image or text is recorded
/// as an element with its position, size and op index.</summary>
public sealed class ScreenCanvas
{
    private const int W = 400, H = 240;
    public byte[] Rgba { get; } = new byte[W * H * 4];
    public Palette Palette { get; }
    public List<ScreenElement> Elements { get; } = [];

    public ScreenCanvas(ScreenCatalog cat, Palette pal) { _cat = cat; Palette = pal; Fill(0, 0, W, H, 2); }
    private readonly ScreenCatalog _cat;

    /// <summary>
    /// The unsigned casts reject negative and too-large coordinates in a single comparison, and
    /// every written pixel is made opaque.
    /// </summary>
    private void Put(int x, int y, uint c) { if ((uint)x >= W || (uint)y >= H) return; int o = 4 * (y * W + x); Rgba[o] = Palette.R(c); Rgba[o+1] = Palette.G(c); Rgba[o+2] = Palette.B(c); Rgba[o+3] = 0xFF; }

    public void Fill(int x0, int y0, int x1, int y1, int colour)
    {
        uint c = Palette.Colors[colour];
        for (int y = Math.Max(0, y0); y < Math.Min(H, y1); y++)
            for (int x = Math.Max(0, x0); x < Math.Min(W, x1); x++) Put(x, y, c);
    }

    public void Image(uint desc, int x0, int y0, string label, int opIndex = -1)
    {
        // A descriptor of 0 counts as having no image. When no image is available, only a 16×16
        // placeholder element is recorded and nothing is drawn.
        var im = desc != 0 ? _cat.DecodeImage(desc) : null;
        if (im is null) { Elements.Add(new ScreenElement(ScreenOpKind.Image, x0, y0, 16, 16, label + " – brak obrazu", opIndex, desc)); return; }
        var (iw, ih, pix, trans, localPal) = im.Value;
        // An image's own palette, when present, is used instead of the canvas palette.
        var pal = localPal ?? Palette;
        for (int y = 0; y < ih; y++)
            for (int x = 0; x < iw; x++)
            {
                byte v = pix[y * iw + x];
                // In transparent images, index 0 pixels are skipped so the background shows
                // through.
                if (trans && v == 0) continue;
                Put(x0 + x, y0 + y, v < pal.Count ? pal.Colors[v] : 0xFF00FF);
            }
        Elements.Add(new ScreenElement(ScreenOpKind.Image, x0, y0, iw, ih,
            $"{label} · 0x{desc:X8} · {iw}×{ih}", opIndex, desc));
    }

    public void Text(ReadOnlySpan<byte> text, int x, int y, EmWinFont font, int colour, TextAlign align,
        string label, int opIndex = -1)
    {
        // x is the anchor point for alignment; for example, with adv 40 and x 200, Center starts
        // at 180 and Right starts at 160.
        int adv = font.Width(text), sx = align switch { TextAlign.Center => x - adv / 2, TextAlign.Right => x - adv, _ => x };
        int px = sx;
        // A colour outside the palette falls back to white.
        uint c = colour < Palette.Count ? Palette.Colors[colour] : 0xFFFFFF;
        foreach (var ch in text)
        {
            for (int r = 0; r < font.YSize; r++)
            for (int q = 0; q < font.XSize(ch); q++) if (font.Pixel(ch, q, r)) Put(px + q, y + r, c);
            // The pen moves by Advance rather than XSize, so glyph spacing can differ from the
            // drawn width.
            px += font.Advance(ch);
        }
        // The element's width is kept at least 1 so that empty text still gets a box, and its
        // descriptor is 0.
        Elements.Add(new ScreenElement(ScreenOpKind.Text, sx, y, Math.Max(adv, 1), font.YSize,
            label, opIndex, 0));
    }
}
