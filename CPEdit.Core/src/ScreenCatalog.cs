/*
 * Builds a catalog of screen records from a firmware image and renders them. Build first tries the
 * PreEmWin layout: it looks for per-language tables of record pointers and then finds matching
 * macro and dictionary-word tables. If that fails, it scans the main block for any word that
 * points at a record which parses fully. With the records known, it finds the image descriptor
 * table by scoring candidate pointer runs against the records' image ops. It then reads fonts from
 * the words just before that table and indexes which records use each descriptor. Draw and
 * DrawPreFl replay record ops onto a ScreenCanvas, using the opcodes, fonts and tables that Build
 * set.
 */
using System.Text;

namespace CPEdit.Core;

public sealed class ScreenCatalog
{
    /// <summary>
    /// Macro opcodes span _macroBase to _macroBase+24, and macro tables are indexed 0..24.
    /// </summary>
    private const int PreFlMacroCount = 25;
    /// <summary>
    /// Codes of 92 and above refer to dictionary words: code c selects word c-92.
    /// </summary>
    private const int PreFlWordBase = 92;
    /// <summary>
    /// Word index limit; codes 92..253 resolve to words 0..161, and codes 254 and 255 give the "?"
    /// sentinel.
    /// </summary>
    private const int PreFlWordCount = 162;

    public Firmware Fw { get; }
    public uint ImageTable { get; private set; }
    public EmWinFont? FontA { get; private set; }
    public EmWinFont? FontB { get; private set; }
    /// <summary>Sterownik PreEmWin: opkod wyrównania tekstu i pierwszy opkod makr.</summary>
    private int _alignOp = 0x0B, _macroBase = 12;
    /// <summary>
    /// One label per detected language table; filled only by DetectLayout.
    /// </summary>
    public List<string> Languages { get; } = new List<string>();
    public bool IsPreFl { get; private set; }
    public bool FlLayout { get; private set; }
    /// <summary>
    /// Arrays indexed by language number: record tables, macro tables, word tables. They stay empty
    /// unless PreEmWin detection succeeds.
    /// </summary>
    private uint[] _recTables = Array.Empty<uint>(), _macroTables = Array.Empty<uint>(), _wordTables = Array.Empty<uint>();
    /// <summary>
    /// Null entries are kept so that a font-select argument indexes by position among the read
    /// slots.
    /// </summary>
    private readonly List<EmWinFont?> _preFlFonts = new();

    public List<ScreenRecord> Screens { get; } = new();
    public uint[] ImageDescs { get; private set; } = Array.Empty<uint>();
    /// <summary>
    /// Each record is listed at most once per descriptor because its indices pass through Distinct
    /// first.
    /// </summary>
    public Dictionary<uint, List<ScreenRecord>> UsageByDescriptor { get; } = new();

    /// <summary>
    /// One-byte opcodes without operands; the first body byte of a non-PreFl record must be one of
    /// these.
    /// </summary>
    private static readonly HashSet<byte> Flags = new() { 0x20, 0x1C, 0x18, 0x19, 0x1A, 0x15, 0x14, 0x1E };
    /// <summary>
    /// Opcodes followed by exactly one argument byte.
    /// </summary>
    private static readonly HashSet<byte> OneArg = new() { 0x03, 0x04, 0x06, 0x0C };

    private ScreenCatalog(Firmware fw) { Fw = fw; }

    /// <summary>
    /// The order matters: FindImageTable needs Screens for its image ops, fonts are read relative
    /// to ImageTable, and the usage index needs ImageDescs.
    /// </summary>
    public static ScreenCatalog Build(Firmware fw)
    {
        var cat = new ScreenCatalog(fw);
        if (!cat.DetectPreFl()) { cat.FindRecords(); }
        cat.FindImageTable();
        if (cat.IsPreFl) cat.FindPreFlFonts(); else cat.FindFonts();
        // Indices outside the table give null, and zero descriptor entries are skipped.
        foreach (var r in cat.Screens)
            foreach (var d in r.ImageIndices.Distinct())
                if (cat.Descriptor(d) is { } ad && ad != 0)
                    (cat.UsageByDescriptor.TryGetValue(ad, out var lst) ? lst : cat.UsageByDescriptor[ad] = new()).Add(r);
        return cat;
    }

    /// <summary>
    /// Returns null for any index when no image table was found, since ImageDescs is then empty.
    /// </summary>
    public uint? Descriptor(int index) => index >= 0 && index < ImageDescs.Length ? ImageDescs[index] : null;

    /// <summary>
    /// Picks the block that holds the whole range, checking Main before Ext.
    /// </summary>
    private FlashBlock? Blk(uint a, int len = 1) => Fw.Main.Contains(a, len) ? Fw.Main : Fw.Ext.Contains(a, len) ? Fw.Ext : null;

    // ---------- rekordy ekranów ----------
    private void FindRecords()
    {
        // Every aligned word of the main block is treated as a possible pointer; seen stops
        // several words that point at one address from adding that record twice.
        var main = Fw.Main;
        var seen = new HashSet<uint>();
        for (int off = 0; off + 4 <= main.Data.Length; off += 4)
        {
            uint candidate = main.U32(main.Base + (uint)off);
            if (seen.Contains(candidate)) continue;
            var r = TryRecord(candidate);
            if (r != null) { seen.Add(candidate); Screens.Add(r); }
        }
    }

    /// <summary>
    /// Header: u16 body length, u16 that must be zero, u32 parent, then the body at +8. The address
    /// must be even and 9 bytes must be readable.
    /// </summary>
    private ScreenRecord? TryRecord(uint a)
    {
        var fb = Fw.Main.Contains(a, 9) ? Fw.Main : Fw.Ext.Contains(a, 9) ? Fw.Ext : null;
        if (fb == null || (a & 1) != 0) return null;
        int len = fb.U16(a);
        // Bodies must be 1..4000 bytes long and lie wholly inside the block.
        if (len < 1 || len > 4000 || fb.U16(a + 2) != 0 || !fb.Contains(a + 8, len)) return null;
        var body = fb.Span(a + 8, len);
        if (!Flags.Contains(body[0])) return null;
        // A record is accepted only if its whole body parses.
        var ops = Parse(body);
        return ops == null ? null : new ScreenRecord { Address = a, Parent = fb.U32(a + 4), Ops = ops };
    }

    /// <summary>
    /// Operand values are big-endian u16. A flag takes 1 byte, a param 2, and an image 7 (x, y,
    /// index). Ops 0 and 1 are texts: x, y, a length byte n at +5, then n bytes. An unknown opcode
    /// or a truncated operand returns null. Example: 07 00 10 00 20 00 03 gives Image X=16, Y=32,
    /// Arg=3.
    /// </summary>
    public static List<ScreenOp>? Parse(ReadOnlySpan<byte> body)
    {
        var ops = new List<ScreenOp>();
        int i = 0;
        while (i < body.Length)
        {
            byte op = body[i];
            if (Flags.Contains(op)) { ops.Add(new ScreenOp(ScreenOpKind.Flag, op, 0, 0, 0, Array.Empty<byte>())); i++; }
            else if (OneArg.Contains(op) && i + 1 < body.Length) { ops.Add(new ScreenOp(ScreenOpKind.Param, op, 0, 0, body[i + 1], Array.Empty<byte>())); i += 2; }
            else if (op == 0x07 && i + 7 <= body.Length) { ops.Add(new ScreenOp(ScreenOpKind.Image, op, (body[i+1]<<8)|body[i+2], (body[i+3]<<8)|body[i+4], (body[i+5]<<8)|body[i+6], Array.Empty<byte>())); i += 7; }
            else if ((op == 0 || op == 1) && i + 6 <= body.Length)
            {
                int n = body[i + 5];
                if (i + 6 + n > body.Length) return null;
                ops.Add(new ScreenOp(op == 0 ? ScreenOpKind.Text : ScreenOpKind.DynText, op, (body[i+1]<<8)|body[i+2], (body[i+3]<<8)|body[i+4], n, body.Slice(i+6, n).ToArray()));
                i += 6 + n;
            }
            else return null;
        }
        return i == body.Length ? ops : null;
    }

    // ---------- tablica deskryptorów ----------
    private bool IsDescriptor(uint a)
    {
        var fb = Fw.Main.Contains(a, 24) ? Fw.Main : Fw.Ext.Contains(a, 24) ? Fw.Ext : null;
        if (fb == null || (a & 3) != 0) return false;
        int w = fb.U16(a), h = fb.U16(a + 2), bpp = fb.U16(a + 4), color = fb.U16(a + 6);
        uint data = fb.U32(a + 8), pal = fb.U32(a + 12);
        return color == 0 && w > 0 && w <= Firmware.ScreenW && h > 0 && h <= Firmware.ScreenH && bpp == w && data == pal + 12 && (Fw.Main.Contains(pal, 12) || Fw.Ext.Contains(pal, 12));
    }

    /// <summary>
    /// Collects runs of at least 16 descriptor pointers and scores each run by how many image ops
    /// index a descriptor that fits on screen at that op's position. The best run becomes
    /// ImageTable.
    /// </summary>
    private void FindImageTable()
    {
        var m = Fw.Main;
        var imageOps = Screens.SelectMany(s => s.Ops).Where(o => o.Kind == ScreenOpKind.Image).ToList();
        if (imageOps.Count == 0) return;
        int maxIndex = imageOps.Max(u => u.Arg);
        // start counts the descriptors in the current run and gap counts consecutive misses, so
        // one stray word is tolerated and a second one ends the run. Example: D D x D x x closes a
        // run of 3 that starts at the first D.
        var runs = new List<uint>(); int start = 0, gap = 0; uint runStart = 0;
        for (int o = 0; o + 4 <= m.Data.Length; o += 4)
        {
            uint a = m.Base + (uint)o;
            if (IsDescriptor(m.U32(a)))
            {
                if (start == 0) runStart = a;
                start++; gap = 0;
            }
            else if (start > 0 && ++gap > 1) { if (start >= 16) runs.Add(runStart); start = 0; gap = 0; }
        }
        int bestScore = -1;
        foreach (var ta in runs)
        {
            // A candidate must be long enough to cover the highest referenced image index.
            if (!m.Contains(ta, 4 * (maxIndex + 1))) continue;
            int hits = 0;
            foreach (var o in imageOps)
            {
                uint d = m.U32(ta + (uint)(4 * o.Arg));
                if (!IsDescriptor(d)) continue;
                var f = Fw.Main.Contains(d, 4) ? Fw.Main : Fw.Ext;
                if (o.X + f.U16(d) <= Firmware.ScreenW && o.Y + f.U16(d + 2) <= Firmware.ScreenH) hits++;
            }
            // The strict comparison keeps the earliest of equal scores. Since bestScore starts at
            // -1, a covering run wins even with zero hits.
            if (hits > bestScore) { bestScore = hits; ImageTable = ta; }
        }
        if (bestScore < 0) return; // brak tablicy obrazów w tym FW — same ekrany zostają bez obrazów
        // Holds maxIndex+1 raw words, which may include entries that are not descriptors.
        ImageDescs = Enumerable.Range(0, maxIndex + 1).Select(i => m.U32(ImageTable + (uint)(4 * i))).ToArray();
    }

    // ---------- czcionki na sąsiednich adresach ----------
    private void FindFonts()
    {
        // Guards the subtraction below against running before the block base.
        if (ImageTable < Fw.Main.Base + 12) return;
        // Words at table-12 and table-8 are read as font pointers. Reads that fail are dropped, so
        // FontA and FontB take the first and second fonts that parse.
        var pair = new[] { ImageTable - 12, ImageTable - 8 }
            .Select(a => EmWinFont.TryRead(Fw.Main, Fw.Main.U32(a))).OfType<EmWinFont>().ToList();
        FontA = pair.ElementAtOrDefault(0); FontB = pair.ElementAtOrDefault(1);
    }

    // ---------- dekodowanie obrazu (RLE + paleta) ----------
    public (int W, int H, byte[] Pixels, bool Alpha, Palette? Locals)? DecodeImage(uint desc)
    {
        if (!IsDescriptor(desc)) return null;
        var fd = Fw.Main.Contains(desc, 24) ? Fw.Main : Fw.Ext;
        int w = fd.U16(desc), h = fd.U16(desc + 2);
        uint data = fd.U32(desc + 8), pal = fd.U32(desc + 12);
        var fs = Fw.Main.Contains(data, 1) ? Fw.Main : Fw.Ext;
        // The decoder gets the span from the data address to the end of its block and must produce
        // exactly w*h pixels.
        var px = Rle.Decode(fs.Data.AsSpan(fs.Off(data)), w * h, out _);
        if (px == null) return null;
        var fp = Fw.Main.Contains(pal, 12) ? Fw.Main : Fw.Ext;
        bool alpha = fp.Span(pal + 4, 1)[0] != 0;
        // The count is capped at 256 entries.
        uint listAddr = fp.U32(pal + 8), cnt = Math.Min(fp.U32(pal), 256);
        Palette? locals = null;
        // A local palette is read only when the list pointer is nonzero and all cnt words lie
        // inside one block.
        if (listAddr != 0 && (Fw.Main.Contains(listAddr, (int)cnt * 4) || Fw.Ext.Contains(listAddr, (int)cnt * 4)))
            locals = Palette.Read(Fw.Main.Contains(listAddr, 1) ? Fw.Main : Fw.Ext, listAddr, (int)cnt, "lokalna");
        return (w, h, px, alpha, locals);
    }

    // ---------- renderowanie ekranu ----------
    public (RgbaImage Img, List<ScreenElement> Els) Render(IEnumerable<ScreenRecord> layers, Palette pal, Action<ScreenCanvas>? extra = null)
    {
        var cv = new ScreenCanvas(this, pal);
        foreach (var r in layers) Draw(r, cv);
        extra?.Invoke(cv);
        return (new RgbaImage(Firmware.ScreenW, Firmware.ScreenH, cv.Rgba), cv.Elements);
    }

    public (RgbaImage Img, List<ScreenElement> Els) Render(ScreenRecord r, Palette pal) => Render(new[] { r }, pal);

    /// <summary>
    /// State starts at colour 1, FontA and left alignment. Param op 4 sets the colour and 0x0C sets
    /// the alignment. Other params and flags are ignored.
    /// </summary>
    private void Draw(ScreenRecord r, ScreenCanvas cv)
    {
        if (r.PreFl) { DrawPreFl(r, cv); return; }
        int colour = 1;
        EmWinFont? font = FontA;
        TextAlign align = TextAlign.Left;
        for (int i = 0; i < r.Ops.Count; i++)
        {
            var o = r.Ops[i];
            switch (o.Kind)
            {
                case ScreenOpKind.Param:
                    if (o.Op == 4) colour = o.Arg;
                    else if (o.Op == 0x0C)
                        align = (o.Arg & 3) switch { 1 => TextAlign.Right, 2 => TextAlign.Center, _ => TextAlign.Left };
                    break;
                case ScreenOpKind.Image:
                    // A missing descriptor is passed as 0. The op index i ties the element back to
                    // its record op.
                    cv.Image(Descriptor(o.Arg) ?? 0, o.X, o.Y, $"obraz #{o.Arg}", i);
                    break;
                // Texts are skipped entirely when no font was found.
                case ScreenOpKind.Text when font is { } f:
                    cv.Text(o.Bytes, o.X, o.Y, f, colour, align, "tekst \"" + ClusterText.Decode(o.Bytes) + "\"", i);
                    break;
                case ScreenOpKind.DynText:
                {
                    // Dynamic text is not rasterised; a 48-pixel-wide placeholder element centred
                    // on X is added, with the font height or 22.
                    int h = font?.YSize ?? 22, w = 48;
                    cv.Elements.Add(new ScreenElement(o.Kind, o.X - w / 2, o.Y, w, h, "tekst dynamiczny [" + Convert.ToHexString(o.Bytes) + "]", i, 0));
                    break;
                }
            }
        }
    }

    // ========== sterownik PreEmWin: zestaw opcji, tablice makr i słów ==========
    // długości opcji 0..10 razem z bajtem opkodu; opcja wyrównania ma osobny opkod (_alignOp).
    private static readonly int[] PreFlSize = { -1, -1, 2, 2, 2, 2, 2, 7, 7, 9, 9 };
    /// <summary>
    /// Header bytes: byte 0 holds flags whose low two bits must be zero, byte 1 is the body length
    /// (1..255), bytes 2 and 3 must be zero, and the parent u32 sits at +4. The body starts at +8.
    /// </summary>
    private ScreenRecord? TryPreFlRecord(uint a)
    {
        var fb = Blk(a, 9); if (fb == null) return null;
        var h = fb.Span(a, 8);
        if ((h[0] & 3) != 0 || h[1] == 0 || h[2] != 0 || h[3] != 0 || !fb.Contains(a + 8, h[1])) return null;
        uint parent = fb.U32(a + 4);
        // rodzic poza pamięcią FW i poza obszarem 0x40000000..0x4000C000 → nie jest to rekord ekranu
        if (parent != 0 && (Blk(parent, 1) == null) && (parent < 0x40000000 || parent >= 0x4000C000)) return null;
        // Record bodies may call macros; an empty op list is rejected.
        var ops = ParsePreFl(fb.Span(a + 8, h[1]), true);
        if (ops == null || ops.Count == 0) return null;
        return new ScreenRecord
        {
            Address = a, Parent = parent, Ops = ops, PreFl = true, HeaderFlags = h[0]
        };
    }
    /// <param name="allowMacros">czy dopuszczać wywołania makr</param>
    public List<ScreenOp>? ParsePreFl(ReadOnlySpan<byte> b, bool allowMacros)
    {
        var ops = new List<ScreenOp>();
        int i = 0;
        while (i < b.Length)
        {
            byte op = b[i];
            if (op <= 1) // tekst: x, y, długość, dane
            {
                if (i + 6 > b.Length) return null;
                int n = b[i + 5]; if (n >= 250 || i + 6 + n > b.Length) return null;
                ops.Add(new ScreenOp(op == 0 ? ScreenOpKind.Text : ScreenOpKind.DynText, op, (b[i + 1] << 8) | b[i + 2], (b[i + 3] << 8) | b[i + 4], n, b.Slice(i + 6, n).ToArray()));
                i += 6 + n;
            }
            else if (op <= 10) // pozostałe opcje o stałej długości
            {
                // The -1 entries for ops 0 and 1 are never read, because those ops are handled
                // above.
                int len = PreFlSize[op];
                if (i + len > b.Length) return null;
                var a = b.Slice(i + 1, len - 1);
                // Ops 2..6 become Param with one argument byte. Op 8 keeps its six operand bytes
                // and also exposes them as X, Y and Arg.
                ops.Add(op switch
                {
                    7 => new ScreenOp(ScreenOpKind.Image, op, (a[0] << 8) | a[1], (a[2] << 8) | a[3], (a[4] << 8) | a[5], Array.Empty<byte>()),
                    9 or 10 => new ScreenOp(ScreenOpKind.Rect, op, (a[0] << 8) | a[1], (a[2] << 8) | a[3], ((a[4] << 8) | a[5]) << 16 | (a[6] << 8) | a[7], Array.Empty<byte>()),
                    8 => new ScreenOp(ScreenOpKind.Other, op, (a[0] << 8) | a[1], (a[2] << 8) | a[3], (a[4] << 8) | a[5], a.ToArray()),
                    _ => new ScreenOp(ScreenOpKind.Param, op, 0, 0, a[0], Array.Empty<byte>())
                });
                i += len;
            }
            else if (op == _alignOp)
            {
                if (i + 2 > b.Length) return null;
                // Stored under opcode 0x0B whatever _alignOp is, so drawing and description need
                // to match only one value.
                ops.Add(new ScreenOp(ScreenOpKind.Param, 0x0B, 0, 0, b[i + 1], Array.Empty<byte>()));
                i += 2;
            }
            else if (allowMacros && op >= _macroBase && op < _macroBase + PreFlMacroCount)
            {
                // Arg is the macro table index.
                ops.Add(new ScreenOp(ScreenOpKind.Macro, op, 0, 0, op - _macroBase, Array.Empty<byte>()));
                i++;
            }
            else return null;
        }
        return ops;
    }

    /// <summary>Prawda, jeżeli pod adresem leży makro: bajt długości i poprawne opcje bez wywołań makr.</summary>
    private bool IsMacro(uint a)
    {
        // A macro is a length byte n > 0 followed by n bytes that parse without macro calls.
        var fb = Blk(a, 2); if (fb == null) return false;
        int n = fb.Span(a, 1)[0];
        return n > 0 && fb.Contains(a + 1, n) && ParsePreFl(fb.Span(a + 1, n), false) != null;
    }

    /// <summary>Prawda, jeżeli pod adresem leży słowo słownika: bajt długości i kody znaków.</summary>
    private bool IsWord(uint a)
    {
        // A word is 1..64 bytes. A zero byte must be followed by a code below 92, so nested word
        // references and a trailing zero are rejected.
        var fb = Blk(a, 2); if (fb == null) return false;
        int n = fb.Span(a, 1)[0];
        if (n > 64 || n == 0 || !fb.Contains(a + 1, n)) return false;
        var body = fb.Span(a + 1, n);
        for (int i = 0; i < body.Length; i++)
        {
            if (body[i] != 0) continue;
            // The pre-increment moves past the code byte, so it is not itself checked as a zero.
            if (++i >= body.Length || body[i] >= PreFlWordBase) return false;
        }
        return true;
    }

    /// <summary>Szuka tablicy (N kolejnych adresów wskazujących na poprawne obiekty) w całym FW.</summary>
    private uint[]? FindTableArray(int n, Func<uint, bool> isTable)
    {
        var m = Fw.Main;
        var memo = new Dictionary<uint, bool>();
        // Every target needs 128 bytes (32 pointers) inside the main block, whatever count the
        // predicate checks.
        bool Cached(uint t) => m.Contains(t, 4 * 32) && (memo.TryGetValue(t, out bool v) ? v : memo[t] = isTable(t));
        for (uint a = m.Base; a + 4 * n <= m.End; a += 4)
        {
            bool ok = true;
            for (int i = 0; i < n && ok; i++) ok = Cached(m.U32(a + (uint)(4 * i)));
            if (ok) return Enumerable.Range(0, n).Select(i => m.U32(a + (uint)(4 * i))).ToArray();
        }
        return null;
    }

    /// <summary>
    /// Tries each listed opcode configuration. Screens and Languages are cleared before each try,
    /// and the defaults are restored when no try succeeds.
    /// </summary>
    private bool DetectPreFl()
    {
        foreach (var (align, macro, flLayout) in new[] { (0x0B, 12, false) })
        {
            _alignOp = align; _macroBase = macro; FlLayout = flLayout;
            Screens.Clear(); Languages.Clear();
            if (DetectLayout()) return true;
        }
        _alignOp = 0x0B; _macroBase = 12; FlLayout = false;
        return false;
    }

    /// <summary>
    /// Finds the record tables, one per language, fills Screens with every valid record, and sets
    /// the macro tables, word tables, language labels and titles.
    /// </summary>
    private bool DetectLayout()
    {
        var m = Fw.Main;
        var cache = new Dictionary<uint, ScreenRecord?>();
        var startMemo = new Dictionary<uint, bool>();
        var sorted = new List<uint>();
        // Results, null ones included, are cached per address, because tables are probed
        // repeatedly.
        ScreenRecord? Rec(uint v)
        {
            if (Blk(v, 9) == null) return null;
            if (!cache.TryGetValue(v, out var r)) cache[v] = r = TryPreFlRecord(v);
            return r;
        }
        // Counts leading consecutive words, up to max, that point at valid records.
        int PtrRun(uint t, int max) { int n = 0; while (n < max && m.Contains(t + 4u * (uint)n, 4) && Rec(m.U32(t + 4u * (uint)n)) != null) n++; return n; }
        // tablica startowa: co najmniej 100 kolejnych wskaźników na rekordy ekranów
        bool LooksLikeStartTable(uint t) => startMemo.TryGetValue(t, out bool v) ? v : startMemo[t] = PtrRun(t, 100) >= 100;
        // A slot counts when its word points inside the main block at a table that starts with 100
        // record pointers.
        bool LooksLikeScreenArray(uint a)
        {
            uint v = m.U32(a);
            return v >= m.Base && v < m.End && LooksLikeStartTable(v);
        }
        // liczy wskaźniki rekordów, aż do 16 kolejnych pustych pozycji
        int TableLen(uint t, int cap)
        {
            int n = 0, z = 0;
            for (int i = 0; i < cap && z < 16 && m.Contains(t + 4u * (uint)i, 4); i++)
                if (Rec(m.U32(t + 4u * (uint)i)) != null) { n = i + 1; z = 0; } else z++;
            return n;
        }
        // The cap is the word distance to the next higher table start, or 4096 for the last one.
        int TableLength(uint t)
        {
            int idx = sorted.FindIndex(x => x > t);
            return TableLen(t, idx >= 0 ? (int)((sorted[idx] - t) / 4) : 4096);
        }

        // Preferred: the longest run (at least 2) of words that each point at a start table, one
        // per language. Fallback: the first address whose word is a record and which starts 100
        // record pointers, taken as a single language.
        var best = LongestArray(LooksLikeScreenArray);
        if (best == null)
        {
            for (uint a = m.Base; a + 400 <= m.End && best == null; a += 4)
                if (Rec(m.U32(a)) != null && LooksLikeStartTable(a)) best = new[] { a };
            if (best == null) return false;
        }
        _recTables = best;
        int n = _recTables.Length;
        // długość każdej tablicy liczona najdalej do początku następnej tablicy rekordów
        sorted = _recTables.Distinct().Order().ToList();
        int[] lens = _recTables.Select(t => TableLength(t)).ToArray();
        // Macro tables need their first 8 entries to be macros and word tables their first 32 to
        // be words. Both need n tables, one per language.
        _macroTables = FindTableArray(n, t => Enumerable.Range(0, 8).All(i => IsMacro(m.U32(t + 4u * (uint)i)))) ?? Array.Empty<uint>();
        _wordTables = FindTableArray(n, t => Enumerable.Range(0, 32).All(i => IsWord(m.U32(t + 4u * (uint)i)))) ?? Array.Empty<uint>();

        // Each language gets its own entries with Language and Index, even when two languages
        // point at the same record.
        for (int l = 0; l < n; l++)
            for (int i = 0; i < lens[l]; i++)
            {
                uint addr = m.U32(_recTables[l] + (uint)(4 * i));
                if (Rec(addr) is { } r)
                    Screens.Add(new ScreenRecord { Address = r.Address, Parent = r.Parent, Ops = r.Ops, PreFl = true,
                        Language = l, Index = i, HeaderFlags = r.HeaderFlags });
            }
        // Example label: "0: " followed by up to two of the first six dictionary words that are
        // longer than 2 characters and contain a letter.
        for (int l = 0; l < n; l++)
            Languages.Add($"{l}: " + string.Join(" / ", Enumerable.Range(0, 6).Select(i => ClusterText.Decode(WordBytes(l, i))).Where(w => w.Length > 2 && w.Any(char.IsLetter)).Take(2)));
        // Titles are computed here, after the word tables are known, because expansion reads them.
        foreach (var s in Screens) s.TitleText = PreFlTitle(s);
        IsPreFl = true;
        return true;
    }

    /// <summary>
    /// Returns the pointer values, not the addresses, of the longest run of consecutive addresses
    /// that satisfy pred. The strict comparison keeps the first of equal runs, and runs shorter
    /// than 2 give null.
    /// </summary>
    private uint[]? LongestArray(Func<uint, bool> pred)
    {
        var m = Fw.Main;
        uint bestStart = 0; int best = 0, cur = 0; uint curStart = 0;
        for (uint a = m.Base; a + 4 <= m.End; a += 4)
        {
            if (pred(a))
            {
                if (cur == 0) curStart = a;
                if (++cur > best) { best = cur; bestStart = curStart; }
            }
            else cur = 0;
        }
        return best < 2 ? null : Enumerable.Range(0, best).Select(i => m.U32(bestStart + (uint)(4 * i))).ToArray();
    }

    // ---------- czcionki PreEmWin przed tablicą obrazów ----------
    private void FindPreFlFonts()
    {
        // The two words before the image table are read in order, and failures are stored as null.
        _preFlFonts.Clear();
        if (ImageTable >= Fw.Main.Base + 8)
            for (uint p = ImageTable - 8; p < ImageTable; p += 4)
                _preFlFonts.Add(EmWinFont.TryRead(Fw.Main, Fw.Main.U32(p)));
        // FontA and FontB are the first and second fonts that read successfully.
        FontA = _preFlFonts.FirstOrDefault(f => f != null);
        FontB = _preFlFonts.Where(f => f != null).Skip(1).FirstOrDefault();
    }

    /// <summary>
    /// Returns the word body without its length byte, or "?" for an out-of-range language or index
    /// or an invalid word.
    /// </summary>
    private byte[] WordBytes(int lang, int i)
    {
        var sentinel = Encoding.Latin1.GetBytes("?");
        if (lang < 0 || lang >= _wordTables.Length || i < 0 || i >= PreFlWordCount) return sentinel;
        uint w = Fw.Main.U32(_wordTables[lang] + (uint)(4 * i));
        if (!IsWord(w) || Blk(w, 1) is not { } fb) return sentinel;
        int len = fb.Span(w, 1)[0];
        return fb.Span(w + 1, len).ToArray();
    }

    /// <summary>Rozwija tekst PreEmWin: kody po bajcie 0 (i bajty tekstu ze słownika) zamienia na słowa danego języka.</summary>
    public byte[] ExpandPreFlText(ScreenOp op, int lang)
    {
        // pending records that the last output was a word or a placeholder, so the next word or
        // placeholder gets one space before it. Codes of 92 and above expand a word, whose own
        // codes run at depth 1 where further words are dropped. Code 0 clears pending, codes 1..2
        // emit that many spaces, and codes 3..91 emit "##".
        var o = new List<byte>();
        bool pending = false;
        void Code(int c, int depth)
        {
            if (c >= PreFlWordBase)
            {
                if (depth > 0) return; // słowa nie zagnieżdżają się
                if (pending) o.Add(32);
                var word = WordBytes(lang, c - PreFlWordBase);
                for (int i = 0; i < word.Length; i++)
                {
                    if (word[i] == 0 && i + 1 < word.Length) Code(word[++i], depth + 1);
                    else o.Add(word[i]);
                }
                pending = true;
                return;
            }
            if (c == 0) { pending = false; return; }
            if (c <= 2) { for (int k = 0; k < c; k++) o.Add(32); pending = false; return; }
            if (pending) o.Add(32);
            o.AddRange("##"u8.ToArray());
            pending = true;
        }
        var body = op.Bytes;
        // In DynText every byte is a code. In Text, bytes are literal except a zero followed by a
        // code byte; a final zero stays literal. Example: 41 00 5C 00 5D gives A, word 0, a space,
        // word 1.
        if (op.Kind == ScreenOpKind.DynText)
        {
            foreach (byte id in body) Code(id, 0);
        }
        else
        {
            for (int i = 0; i < body.Length; i++)
            {
                if (body[i] == 0 && i + 1 < body.Length) { byte c = body[++i]; Code(c, 0); }
                else { o.Add(body[i]); pending = false; }
            }
        }
        return o.ToArray();
    }

    /// <summary>
    /// Returns the first three expanded texts that contain letters, joined by " · ", or "(ekran N)"
    /// with the table index.
    /// </summary>
    private string PreFlTitle(ScreenRecord r)
    {
        // pierwsze trzy teksty zawierające litery
        var words = r.Ops.Where(o => o.Kind is ScreenOpKind.Text or ScreenOpKind.DynText)
            .Select(o => ClusterText.Decode(ExpandPreFlText(o, r.Language)).Trim())
            .Where(s => s.Length > 0 && s.Any(char.IsLetter)).Take(3).ToList();
        return words.Count > 0 ? string.Join(" · ", words) : $"(ekran {r.Index})";
    }

    /// <summary>
    /// Returns an empty list for an out-of-range language or index or an invalid macro. Otherwise
    /// the parse cannot be null, because IsMacro already parsed the same bytes.
    /// </summary>
    private IEnumerable<ScreenOp> MacroOps(int lang, int i)
    {
        if (lang < 0 || lang >= _macroTables.Length || i < 0 || i >= PreFlMacroCount) return Array.Empty<ScreenOp>();
        uint m = Fw.Main.U32(_macroTables[lang] + (uint)(4 * i));
        if (!IsMacro(m) || Blk(m, 1) is not { } fb) return new List<ScreenOp>();
        int n = fb.Span(m, 1)[0];
        return ParsePreFl(fb.Span(m + 1, n), false)!;
    }

    private void DrawPreFl(ScreenRecord r, ScreenCanvas cv)
    {
        // Font, colour, background and alignment are shared by the record and the macros it calls,
        // so a setting inside a macro carries over to the ops after the call.
        EmWinFont? font = _preFlFonts.FirstOrDefault(f => f != null); int colour = 1, bg = 2;
        TextAlign align = TextAlign.Left;
        void Run(IEnumerable<ScreenOp> ops, int depth)
        {
            int i = 0;
            foreach (var o in ops)
            {
                switch (o.Kind)
                {
                    case ScreenOpKind.Macro:
                        // Macro calls at depth 1 are ignored. Images and texts from a macro get
                        // element index -1 so they do not map to a record operation.
                        if (depth == 0) Run(MacroOps(r.Language, o.Arg), 1); // makra mogą zawierać tylko opcje, bez wywołań
                        break;
                    case ScreenOpKind.Param:
                        if (o.Op == 2) // nieprawidłowy indeks zostawia poprzednią czcionkę
                        {
                            // Out-of-range indices and null font slots keep the current font.
                            font = o.Arg < _preFlFonts.Count ? _preFlFonts[o.Arg] ?? font : font;
                        }
                        else if (o.Op == 4) colour = o.Arg;
                        else if (o.Op == 5) bg = o.Arg;
                        else if (o.Op == 0x0B)
                        {
                            align = (o.Arg & 3) switch { 1 => TextAlign.Right, 2 => TextAlign.Center, _ => TextAlign.Left };
                        }
                        break;
                    case ScreenOpKind.Rect:
                        // The fill uses the background colour, falling back to index 2 when bg
                        // lies outside the palette.
                        cv.Fill(o.X, o.Y, (o.Arg >> 16) + 1, (o.Arg & 0xFFFF) + 1, bg < cv.Palette.Count ? bg : 2);
                        break;
                    case ScreenOpKind.Image:
                        // i counts ops within the list being run, which at depth 0 is the record's
                        // own op list.
                        cv.Image(Descriptor(o.Arg) ?? 0, o.X, o.Y, $"obraz #{o.Arg}{(depth > 0 ? " (makro)" : "")}", depth == 0 ? i : -1);
                        break;
                    case ScreenOpKind.Text or ScreenOpKind.DynText when font is { } f:
                    {
                        // Unlike the non-PreFl path, dynamic text is expanded from the dictionary
                        // and drawn.
                        var text = ExpandPreFlText(o, r.Language);
                        cv.Text(text, o.X, o.Y, f, colour, align, "tekst \"" + ClusterText.Decode(text) + "\"" + (o.Kind == ScreenOpKind.DynText ? " (ze słownika)" : ""), depth == 0 ? i : -1);
                        break;
                    }
                }
                i++;
            }
        }
        Run(r.Ops, 0);
    }

    /// <summary>Tekstowy opis operacji rekordu PreEmWin.</summary>
    public IEnumerable<string> DescribePreFl(ScreenRecord r)
    {
        // Yields one line per op. A macro call is followed by its own ops, indented, and param
        // lines are labelled by opcode.
        foreach (var o in r.Ops)
        {
            if (o.Kind is ScreenOpKind.Text or ScreenOpKind.DynText)
            {
                var text = ExpandPreFlText(o, r.Language);
                yield return $"{(o.Kind == ScreenOpKind.Text ? "tekst" : "teksty")} ({o.X},{o.Y}) \"{ClusterText.Decode(text)}\"";
            }
            else if (o.Kind == ScreenOpKind.Param)
                yield return o.Op switch { 2 => $"font  {o.Arg}", 3 => $"tryb  {o.Arg}", 4 => $"kolor {o.Arg}",
                    5 => $"tło   {o.Arg}", 6 => $"callback {o.Arg}", 0x0B => $"wyrównanie {o.Arg}", _ => o.ToString() };
            else if (o.Kind == ScreenOpKind.Macro) { yield return $"makro {o.Arg}:"; foreach (var d in MacroOps(r.Language, o.Arg)) yield return "    " + d; }
            else yield return o.ToString();
        }
    }
}
