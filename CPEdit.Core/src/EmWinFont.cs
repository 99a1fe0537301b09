namespace CPEdit.Core;

/// <summary>
/// Czcionka emWin zapisana w obrazie flasha: nagłówek 32 B (YSize pod +20, Baseline pod +28,
/// wskaźnik pierwszego zakresu znaków pod +24). Zakres = 12 B: first(2), last(2),
/// wskaźnik glifów(4), wskaźnik następnego zakresu(4). Glif = 8 B: XSize(1), XDist(1),
/// BytesPerLine(1), ?(1), wskaźnik danych(4). Dane glifu to piksele 1bpp, MSB pierwszy.
/// </summary>
public sealed class EmWinFont
{
    private readonly FlashBlock _b;
    /// <summary>
    /// Glyphs keyed by character code. A later range overwrites an earlier one for the same code.
    /// </summary>
    private readonly Dictionary<int, (int X, int Dist, int BytesPerLine, uint Data)> _g = new();

    public uint Address { get; }
    public int YSize { get; }
    public int Baseline { get; }
    private EmWinFont(FlashBlock b, uint addr)
    {
        _b = b; Address = addr;
        var h = b.Span(addr, 32);
        YSize = h[20]; Baseline = h[28];
        var gd = b.U32(addr + 24);
        // Remembers visited range addresses so a cyclic next-pointer chain ends.
        var seen = new HashSet<uint>();
        while (gd != 0 && b.Contains(gd, 12) && seen.Add(gd))
        {
            var first = b.U16(gd);
            var last = b.U16(gd + 2);
            var glyphs = b.U32(gd + 4);
            // A reversed range, one over 256 codes or a glyph table outside the block ends the
            // chain; glyphs already read are kept. 0x20..0x7E is 95 glyphs, 760 bytes.
            if (last < first || last - first > 255 || !b.Contains(glyphs, 8 * (last - first + 1))) break;
            for (int c = first; c <= last; c++)
            {
                var g = glyphs + (uint)(8 * (c - first));
                var p = b.Span(g, 8);
                _g[c] = (p[0], p[1], p[2], b.U32(g + 4));
            }
            gd = b.U32(gd + 8);
        }
    }

    /// <summary>Rozpoznaje czcionkę emWin pod adresem <paramref name="addr"/>.</summary>
    public static EmWinFont? TryRead(FlashBlock b, uint addr)
    {
        if (!b.Contains(addr, 32)) return null;
        var h = b.Span(addr, 32);
        var ySize = h[20];
        // Bytes +22 and +23 must both be 1, and YSize must be 6–64, before a font is assumed.
        if (ySize is < 6 or > 64 || h[22] != 1 || h[23] != 1) return null;
        // Fewer than 10 glyphs counts as no font, and a read out of range during parsing also
        // yields null.
        try { var f = new EmWinFont(b, addr); return f._g.Count >= 10 ? f : null; }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    /// <summary>Czy znak jest w tej czcionce.</summary>
    public bool Has(int c) => _g.ContainsKey(c);

    /// <summary>Przesunięcie po znaku (XDist glifu); 0 dla znaku spoza czcionki.</summary>
    public int Advance(int c) => _g.TryGetValue(c, out var g) ? g.Dist : 0;

    /// <summary>Szerokość łańcucha (suma przesunięć glifów; znaki spoza czcionki = 0).</summary>
    public int Width(ReadOnlySpan<byte> text)
    {
        int w = 0;
        // Each byte is one character code, so only codes 0–255 are reachable.
        foreach (var c in text) w += Advance(c);
        return w;
    }

    /// <summary>Piksel glifu 1bpp: wiersze po BytesPerLine bajtów, MSB pierwszy.</summary>
    public bool Pixel(int c, int x, int y)
    {
        // A glyph with a zero data pointer draws nothing.
        if (!_g.TryGetValue(c, out var g) || g.Data == 0 || x >= g.X || y >= YSize) return false;
        // With BytesPerLine 2, x=10 and y=3 the byte is Data+7 and the bit is 5 counting from LSB.
        var a = g.Data + (uint)(y * g.BytesPerLine + (x >> 3));
        // Bitmap data may point past the block; such pixels read as unset.
        if (!_b.Contains(a, 1)) return false;
        return (_b.Span(a, 1)[0] >> (7 - (x & 7)) & 1) != 0;
    }

    /// <summary>Szerokość bitmapy glifu (XSize); 0 dla znaku spoza czcionki.</summary>
    public int XSize(int c) => _g.TryGetValue(c, out var g) ? g.X : 0;
}
