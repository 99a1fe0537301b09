/*
 * Decode reads an RLE8 stream into exactly count bytes and returns null on malformed or truncated
 * input, with used set to the offset where it failed. Encode produces the same format by emitting
 * run pairs for repeated bytes and escaped literal blocks for everything else.
 */
namespace CPEdit.Core;

/// <summary>GUI_BITMAP_METHOD_RLE8: (count, index) pairs, escape count==0 → (0, n) then n literals.</summary>
public static class Rle
{
    public const int RunMax = 254, LitMax = 255;

    public static byte[]? Decode(ReadOnlySpan<byte> src, int count, out int used)
    {
        var dst = new byte[count];
        int o = 0, i = 0;
        while (o < count)
        {
            // Every code needs at least two bytes.
            if (i + 1 >= src.Length) { used = i; return null; }
            int n = src[i], v = src[i + 1];
            if (n != 0) { if (o + n > count) { used = i; return null; } dst.AsSpan(o, n).Fill((byte)v); o += n; i += 2; }
            else { if (v == 0 || o + v > count || i + 2 + v > src.Length) { used = i; return null; }
                src.Slice(i + 2, v).CopyTo(dst.AsSpan(o)); o += v; i += 2 + v; }
        }
        // On success, used is the number of input bytes consumed, and any bytes after that are not
        // read.
        used = i;
        return dst;
    }

    public static byte[] Encode(ReadOnlySpan<byte> px)
    {
        var o = new List<byte>(px.Length / 2 + 16);
        int litStart = -1, litLen = 0;
        void Flush(ReadOnlySpan<byte> s)
        {
            while (litLen > 0)
            {
                int n = Math.Min(litLen, LitMax);
                // A single pending byte is emitted as a run of 1, which takes two bytes instead of
                // the three a literal block would need.
                if (n == 1) { o.Add(1); o.Add(s[litStart]); }
                else { o.Add(0); o.Add((byte)n); for (int k = 0; k < n; k++) o.Add(s[litStart + k]); }
                litStart += n; litLen -= n;
            }
            litStart = -1;
        }
        int i = 0;
        while (i < px.Length)
        {
            int j = i; while (j < px.Length && px[j] == px[i]) j++;
            int run = j - i;
            // The threshold is 4 while a literal block is open, because breaking it off adds
            // another two-byte header.
            if (run >= (litLen > 0 ? 4 : 3))
            {
                Flush(px);
                // Long runs are split into chunks of at most 254 each.
                while (run > 0) { int n = Math.Min(run, RunMax); o.Add((byte)n); o.Add(px[i]); run -= n; }
                i = j;
            }
            else { if (litLen == 0) litStart = i; litLen++; i++; }
        }
        Flush(px);
        return o.ToArray();
    }
}
