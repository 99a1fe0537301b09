/*
 * Quantize maps an RGBA byte buffer onto palette indices, and ToRgba turns indices back into RGBA.
 * Quantize tries several sources for each pixel in order: the transparency rule, then the caller's
 * per-pixel hint, then an exact colour lookup, and finally a cached nearest-colour search. It
 * counts how many pixels were approximated, how many were made transparent, and how many distinct
 * indices were used.
 */
namespace CPEdit.Core;

/// <param name="ApproximatedPixels">Pixels that were mapped to a different colour than the source.</param>
/// <param name="TransparentPixels">Transparent-index pixels from the source either way.</param>
public sealed record QuantizeResult(byte[] Indices, int ApproximatedPixels, int TransparentPixels, int ColoursUsed);

public static class Quantizer
{
    public static QuantizeResult Quantize(ReadOnlySpan<byte> rgba, Palette pal, bool transparent,
        byte[]? hint)
    {
        int n = rgba.Length / 4;
        var idx = new byte[n];
        int first = transparent ? 1 : 0;
        var exact = new Dictionary<uint, byte>();
        // The loop walks downward so that, when a colour appears more than once in the palette,
        // the lowest index is the one that stays in the map. Index 0 is left out when the palette
        // is transparent.
        for (int p = pal.Count - 1; p >= first; p--) exact[pal.Colors[p]] = (byte)p;
        var cache = new Dictionary<uint, byte>();
        int approx = 0, trans = 0;
        var used = new bool[256];
        for (int i = 0; i < n; i++)
        {
            byte r = rgba[4 * i], g = rgba[4 * i + 1], b = rgba[4 * i + 2], a = rgba[4 * i + 3];
            // The colour is packed as 0xRRGGBB so it can be compared directly with Palette.Colors
            // entries.
            uint c = (uint)r << 16 | (uint)g << 8 | b;
            byte ix;
            // A pixel counts as transparent if its alpha is below 128 or its colour is exactly
            // 0xFF00FF, and either case goes to index 0.
            if (transparent && (a < 128 || c == 0xFF00FF)) { ix = 0; trans++; }
            else if (hint != null && hint[i] >= first && hint[i] < pal.Count && pal.Colors[hint[i]] == c)
                ix = hint[i];
            else if (exact.TryGetValue(c, out ix)) { /* keep */ }
            else
            {
                // The cache stores one nearest-colour result per distinct colour, but approx still
                // counts every pixel that needed one.
                if (!cache.TryGetValue(c, out ix))
                    cache[c] = ix = Nearest(pal, first, r, g, b);
                approx++;
            }
            idx[i] = ix;
            used[ix] = true;
        }
        return new QuantizeResult(idx, approx,
            trans, used.Count(u => u));
    }

    private static byte Nearest(Palette pal, int first, int r, int g, int b)
    {
        long best = long.MaxValue;
        // If no entries lie at or above first, the loop never runs and first is returned.
        int bi = first;
        for (int i = first; i < pal.Count; i++)
        {
            uint c = pal.Colors[i];
            int dr = Palette.R(c) - r, dg = Palette.G(c) - g, db = Palette.B(c) - b;
            // redmean-ish
            int rm = (Palette.R(c) + r) / 2;
            // This is a weighted squared RGB distance. For example, rm=0 weights red by 2 and blue
            // by about 3, while rm=255 weights red by about 3 and blue by 2; green is always
            // weighted by 4.
            long d = (512 + rm) * dr * dr / 256 + 4L * dg * dg + (767 - rm) * db * db / 256;
            // Because the test is strict, ties go to the lowest index.
            if (d < best) { best = d; bi = i; }
        }
        return (byte)bi;
    }

    /// <summary>Palette indices to RGBA; index 0 of a transparent palette becomes fully transparent.</summary>
    public static byte[] ToRgba(ReadOnlySpan<byte> idx, Palette pal, bool transparent)
    {
        var o = new byte[idx.Length * 4];
        for (int i = 0; i < idx.Length; i++)
        {
            byte ix = idx[i];
            // Indices beyond the palette are drawn as opaque 0xFF00FF.
            uint c = ix < pal.Count ? pal.Colors[ix] : 0xFF00FFu;
            o[4 * i] = Palette.R(c); o[4 * i + 1] = Palette.G(c); o[4 * i + 2] = Palette.B(c);
            o[4 * i + 3] = transparent && ix == 0 ? (byte)0 : (byte)255;
            // Transparent pixels get colour 0xFF00FF with alpha 0, and Quantize maps both of those
            // back to index 0.
            if (transparent && ix == 0) { o[4 * i] = 0xFF; o[4 * i + 1] = 0x00; o[4 * i + 2] = 0xFF; }
        }
        return o;
    }
}
