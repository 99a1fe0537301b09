/*
 * Wraps a byte array mapped at a fixed base address, with big-endian 16/32-bit reads and writes
 * addressed by absolute address rather than by offset. A snapshot taken at construction lets
 * callers see whether and how much the data has changed. The trailer is located once in the
 * constructor, and AllocLimit, FreeStart and FreeBytes are derived from its offset. FlashSectors
 * holds a fixed, ascending sector table plus helpers that find, cover and merge sectors for an
 * address range.
 */
namespace CPEdit.Core;

/// <summary>
/// Block of bytes living at a known SoC address (the original file is loaded low).
/// </summary>
public sealed class FlashBlock
{
    public const byte FillByte = 0xEF;
    public string Name { get; }
    public string? Path { get; private set; }
    public uint Base { get; }
    public byte[] Data { get; }
    public byte[] Original { get; }

    public FlashBlock(string name, uint @base, byte[] data, string? path = null)
    {
        // Data keeps the caller's array while Original is a separate copy. TrailerOffset is fixed
        // here, so later writes near the trailer do not move it.
        Name = name; Base = @base; Data = data; Original = (byte[])data.Clone(); Path = path;
        TrailerOffset = FindTrailer();
    }

    public uint End => Base + (uint)Data.Length;
    public VbfFile? Vbf { get; set; }
    public string SourceKind => Vbf != null ? "VBF" : "BIN";
    /// <summary>Offset of the trailer (7C C7 55 AA AA 55 C7 F0); == Data.Length if not found.</summary>
    public int TrailerOffset { get; }
    public bool HasTrailer => TrailerOffset < Data.Length;

    /// <summary>
    /// The sum is widened before comparing, so a range near 0xFFFFFFFF cannot wrap. A zero-length
    /// range starting at End counts as contained.
    /// </summary>
    public bool Contains(uint addr, int len = 1) => addr >= Base && (ulong)((long)addr + len) <= End;
    /// <summary>
    /// Only the single byte at addr is range-checked here; the multi-byte readers and writers below
    /// rely on this check.
    /// </summary>
    public int Off(uint addr)
        => Contains(addr) ? (int)(addr - Base)
         : throw new ArgumentOutOfRangeException(nameof(addr), $"0x{addr:X8} outside {Name}");

    public ushort U16(uint a) { int i = Off(a); return (ushort)(Data[i] << 8 | Data[i + 1]); }
    public uint U32(uint a) { int i = Off(a); return (uint)Data[i] << 24 | (uint)Data[i + 1] << 16 | (uint)Data[i + 2] << 8 | Data[i + 3]; }
    public void W16(uint a, ushort v) { int i = Off(a); Data[i] = (byte)(v >> 8); Data[i + 1] = (byte)v; }
    public void W32(uint a, uint v) { int i = Off(a); Data[i] = (byte)(v >> 24); Data[i + 1] = (byte)(v >> 16); Data[i + 2] = (byte)(v >> 8); Data[i + 3] = (byte)v; }
    public void Write(uint a, ReadOnlySpan<byte> src)
    { if (!Contains(a, src.Length)) throw new ArgumentOutOfRangeException(nameof(a)); src.CopyTo(Data.AsSpan(Off(a))); }
    public void Fill(uint a, int len, byte v)
    { if (len <= 0) return; if (!Contains(a, len)) throw new ArgumentOutOfRangeException(nameof(a)); Data.AsSpan(Off(a), len).Fill(v); }
    public ReadOnlySpan<byte> Span(uint a, int len) => Data.AsSpan(Off(a), len);

    /// <summary>
    /// IsDirty stops at the first difference, whereas ChangedBytes compares every byte.
    /// </summary>
    public bool IsDirty => !Data.AsSpan().SequenceEqual(Original);
    public int ChangedBytes { get { int n = 0; for (int i = 0; i < Data.Length; i++) if (Data[i] != Original[i]) n++; return n; } }

    private static readonly byte[] TrailerMagic = { 0x7C, 0xC7, 0x55, 0xAA, 0xAA, 0x55, 0xC7, 0xF0 };
    /// <summary>
    /// Scans backwards, so the last occurrence within the final 64 bytes wins. Data shorter than 8
    /// bytes is reported as having no trailer.
    /// </summary>
    private int FindTrailer()
    {
        // The trailer is searched for in the last 64 bytes of the data.
        for (int i = Data.Length - TrailerMagic.Length; i >= Math.Max(0, Data.Length - 64); i--)
            if (Data.AsSpan(i, TrailerMagic.Length).SequenceEqual(TrailerMagic)) return i;
        return Data.Length;
    }

    /// <summary>
    /// Upper bound for new data: 16 bytes below the trailer, rounded down to a paragraph.
    /// </summary>
    public uint AllocLimit => Base + (uint)Math.Max(0, TrailerOffset - 16) & ~0xFu;
    /// <summary>Where the free region begins: after the last non-0xEF byte plus a reserve, rounded up to a paragraph.</summary>
    public uint FreeStart
    {
        get
        {
            int t = TrailerOffset;
            while (t > 0 && Data[t - 1] == FillByte) t--;
            // Example: Base 0x1000, trailer at 0x200, last non-0xEF byte at offset 0x1A3, so t =
            // 0x1A4. Then 0x11A4 + 16 + 15 = 0x11C3, rounded down to 0x11C0. AllocLimit is 0x11F0,
            // so FreeBytes is 48.
            uint free = Base + (uint)t + 16u + 15u & ~0xFu;       // + reserve + align
            return Math.Min(free, AllocLimit);
        }
    }
    /// <summary>Free space between FreeStart and the trailer.</summary>
    public uint FreeBytes => AllocLimit - FreeStart;

    /// <summary>
    /// Original is not refreshed, so IsDirty remains true after saving.
    /// </summary>
    public void Save(string path)
    {
        File.WriteAllBytes(path, Data);
        Path = path;
    }

    /// <summary>
    /// Only words at offsets that are multiples of 4 from the start of Data are counted, so
    /// unaligned matches are missed.
    /// </summary>
    public int CountWords(uint value)
    {
        int n = 0;
        for (int i = 0; i + 4 <= Data.Length; i += 4)
            if ((uint)(Data[i] << 24 | Data[i + 1] << 16 | Data[i + 2] << 8 | Data[i + 3]) == value) n++;
        return n;
    }

    /// <summary>
    /// Counts aligned words in the range lo inclusive to hi exclusive, keyed by word value.
    /// </summary>
    public Dictionary<uint, int> WordHistogram(uint lo, uint hi)
    {
        var hist = new Dictionary<uint, int>();
        for (int i = 0; i + 4 <= Data.Length; i += 4)
        {
            uint v = (uint)Data[i] << 24 | (uint)Data[i + 1] << 16 | (uint)Data[i + 2] << 8 | Data[i + 3];
            if (v >= lo && v < hi) hist[v] = hist.TryGetValue(v, out var c) ? c + 1 : 1;
        }
        return hist;
    }
}

/// <summary>
/// Flash sectors, sorted by address.
/// </summary>
public static class FlashSectors
{
    /// <summary>
    /// Sectors are added in ascending order: four 4 KB, one 28 KB, 64 KB up to 1 MB, then 8 KB and
    /// 64 KB sectors from 0x30000000.
    /// </summary>
    private static List<VbfRegion> Build()
    {
        var l = new List<VbfRegion>();
        uint[] main = {0x00005000, 0x00006000, 0x00007000, 0x00008000};
        foreach (uint a in main) l.Add(new VbfRegion(a, 0x1000));
        l.Add(new VbfRegion(0x00009000, 0x7000));                        // 28 KB
        for (uint a = 0x00010000; a < 0x00100000; a += 0x10000) l.Add(new VbfRegion(a, 0x10000));
        for (uint a = 0x30000000; a < 0x30010000; a += 0x2000) l.Add(new VbfRegion(a, 0x2000));
        for (uint a = 0x30010000; a < 0x30200000; a += 0x10000) l.Add(new VbfRegion(a, 0x10000));
        return l;
    }
    public static readonly IReadOnlyList<VbfRegion> All = Build();

    public static VbfRegion? Containing(uint addr)
    {
        // Linear search that returns the first sector containing addr, or null in gaps such as
        // below 0x5000.
        foreach (var s in All) if (addr >= s.Start && addr < s.End) return s;
        return null;
    }

    /// <summary>Sectors overlapping [start, start+len).</summary>
    public static List<VbfRegion> Covering(uint start, uint len)
    {
        var r = new List<VbfRegion>();
        if (len == 0) return r;
        // Example: start 0x5800, len 0x1000 gives end 0x6800, which covers the sectors at 0x5000
        // and 0x6000.
        ulong end = (ulong)start + len;
        foreach (var s in All)
            if (s.Start < end && s.End > start) r.Add(s);
        return r;
    }

    /// <summary>
    /// Merges sectors that are adjacent in flash into one segment.
    /// </summary>
    public static List<VbfRegion> Merge(IEnumerable<VbfRegion> sectors)
    {
        var m = new List<VbfRegion>();
        // Duplicates are removed by record equality and the rest are sorted, so only neighbours
        // need to be compared.
        foreach (var s in sectors.Distinct().OrderBy(s => s.Start))
        {
            if (m.Count > 0)
            {
                var last = m[^1];
                // Example: 0x5000 (0x1000) followed by 0x6000 (0x1000) becomes a single segment at
                // 0x5000 of length 0x2000.
                if (last.End == s.Start) { m[^1] = last with { Length = last.Length + s.Length }; continue; }
            }
            m.Add(s);
        }
        return m;
    }
}
