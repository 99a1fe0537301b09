using System.Buffers.Binary;
using System.Text;
using System.Text.RegularExpressions;

namespace CPEdit.Core;

/// <summary>Jeden blok danych z pliku VBF.</summary>
/// <param name="Address">Adres startowy na ECU.</param>
/// <param name="Data">Surowe dane bloku.</param>
/// <param name="Crc">CRC-16 z pliku (sekwencja 0xFFFF + bajty danych).</param>
/// <param name="CrcOk">Czy <paramref name="Crc"/> zgadza się z <paramref name="Data"/>.</param>
public sealed record VbfBlock(uint Address, byte[] Data, ushort Crc, bool CrcOk)
{
    /// <summary>Adres końcowy (1 poza blokiem).</summary>
    public uint End => Address + (uint)Data.Length;
}

/// <summary>Zakres kasowany przez programator (sekcja <c>erase</c> VBF).</summary>
public readonly record struct VbfRegion(uint Start, uint Length)
{
    /// <summary>Adres końcowy (1 poza zakresem).</summary>
    public uint End => Start + Length;
    /// <inheritdoc />
    public override string ToString() => $"0x{Start:X8}+0x{Length:X}";
}

/// <summary>Plik programatora VBF: lista bloków danych + nagłówek tekstowy.</summary>
/// <remarks>
/// Nagłówek zachowujemy jako oryginalny tekst (znak w znak). Po wczytaniu
/// <see cref="Fields"/>/<see cref="Erase"/> dają dostęp do wartości
/// (sumy checksumowe, zakres erase itp.).
/// </remarks>
public sealed partial class VbfFile
{
    /// <summary>Ścieżka pliku (null gdy parsowany z bajtów).</summary>
    public string? Path { get; init; }
    /// <summary>Oryginalny tekst sekcji header (surowe bajty latin-1).</summary>
    public required string HeaderText { get; init; }
    /// <summary>Bloki danych w kolejności z pliku.</summary>
    public required List<VbfBlock> Blocks { get; init; }
    /// <summary>Wszystkie pola nagłówka (klucz → surowa wartość, bez średnika).</summary>
    public Dictionary<string, string> Fields { get; } = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>Zakres erase z nagłówka.</summary>
    public List<VbfRegion> Erase { get; } = new();
    /// <summary>file_checksum z nagłówka (null gdy brak / plik jej nie posiada).</summary>
    public uint? FileChecksum { get; private set; }
    /// <summary>CRC-32 obliczone z pliku (od końca nagłówka).</summary>
    public uint ComputedChecksum { get; private set; }
    /// <summary>Czy CRC pliku zgadza się z wpisem w nagłówku (lub wpisu brak).</summary>
    public bool FileChecksumOk => FileChecksum is null || FileChecksum == ComputedChecksum;
    /// <summary>Czy wszystkie bloki mają poprawne CRC.</summary>
    public bool AllCrcOk => Blocks.All(b => b.CrcOk);
    /// <summary>Numer części firmware (wybieranie UI).</summary>
    public string PartNumber => Fields.TryGetValue("sw_part_number", out string? v) ? v.Trim().Trim('"') : "?";
    /// <summary>Typ/sygnatura z nagłówka (chiptuning).</summary>
    public string PartType => Fields.TryGetValue("sw_part_type", out string? v) ? v.Trim() : "?";

    /// <summary>Czy dane zaczynają się od nagłówka VBF (ignorując białe znaki / BOM).</summary>
    public static bool IsVbf(ReadOnlySpan<byte> raw)
    {
        int p = 0;
        // Skips at most 16 bytes of whitespace and UTF-8 BOM bytes (EF BB BF) before the keyword.
        while (p < raw.Length && p < 16 && (raw[p] is 9 or 10 or 13 or 32 or 0xBB or 0xBF or 0xEF))
            p++;
        return raw[p..].StartsWith("vbf_version"u8);
    }

    /// <summary>Wczytuje plik VBF z dysku.</summary>
    public static VbfFile Load(string path) => Parse(File.ReadAllBytes(path), path);

    /// <summary>Parsuje wgrany plik VBF.</summary>
    /// <exception cref="InvalidDataException">Plik nie jest VBF albo ma uszkodzony nagłówek/bloki.</exception>
    public static VbfFile Parse(byte[] raw, string? path = null)
    {
        if (!IsVbf(raw)) throw new InvalidDataException("To nie jest plik VBF (brak „vbf_version”).");

        int bodyStart = HeaderEnd(raw);

        var blocks = new List<VbfBlock>();
        var pos = bodyStart;
        // Each block is an 8-byte big-endian address and length, then the data, then a 2-byte CRC.
        // A block of 0x100 bytes takes 0x10A bytes. Fewer than 8 trailing bytes end the loop
        // without error.
        while (pos + 8 <= raw.Length)
        {
            uint addr = BE32(raw, pos);
            uint len = BE32(raw, pos + 4);
            // The check is done in long, so pos + 8 + len cannot wrap. Passing it also means len
            // fits in an int, because raw.Length is an int, so the casts below are safe.
            if ((long)pos + 8 + len + 2 > raw.Length)
                throw new InvalidDataException($"Blok 0x{addr:X8}: długość 0x{len:X} wychodzi poza plik.");
            var data = raw.AsSpan(pos + 8, (int)len).ToArray();
            ushort crc = (ushort)(raw[pos + 8 + (int)len] << 8 | raw[pos + 9 + (int)len]);
            blocks.Add(new VbfBlock(addr, data, crc, Crc16(data) == crc));
            pos += 10 + (int)len;
        }

        // Latin-1 turns each byte into exactly one char, so Build can write HeaderText back with
        // the same bytes.
        var f = new VbfFile { Path = path, HeaderText = Encoding.Latin1.GetString(raw, 0, bodyStart), Blocks = blocks };
        f.ParseHeader();
        // CRC pliku liczone od końca nagłówka do końca danych.
        f.ComputedChecksum = Crc32(raw.AsSpan(bodyStart));
        return f;
    }

    void ParseHeader()
    {
        // Multiline anchors each match at a line start. A value runs up to the first ';', across
        // newlines, so the multi-line erase list is read as one value. A repeated key keeps its
        // last value.
        foreach (Match m in FieldRegex().Matches(HeaderText))
            Fields[m.Groups[1].Value] = m.Groups[2].Value.Trim();
        if (Fields.TryGetValue("erase", out string? er))
            foreach (Match r in RegionRegex().Matches(er))
                Erase.Add(new VbfRegion(Hex(r.Groups[1].Value), Hex(r.Groups[2].Value)));
        if (Fields.TryGetValue("file_checksum", out string? cs))
            FileChecksum = Hex(cs);
    }

    /// <summary>
    /// Accepts values with or without the 0x prefix. Non-hex text throws FormatException.
    /// </summary>
    static uint Hex(string s) => uint.Parse(s.Trim().Replace("0x", "", StringComparison.OrdinalIgnoreCase),
                                            System.Globalization.NumberStyles.HexNumber);

    /// <summary>Składa obraz pamięci z bloków VBF.</summary>
    /// <returns>NULL gdy bloki wychodzą poza okno albo nie pokrywają całego okna.</returns>
    public byte[]? BuildImage(uint start, int size)
    {
        var img = new byte[size];
        var covered = new bool[size];
        foreach (var b in Blocks)
        {
            // A single block outside the window rejects the whole image.
            if (b.Address < start || b.End > (uint)(start + size)) return null;
            b.Data.CopyTo(img, (int)(b.Address - start));
            Array.Fill(covered, true, (int)(b.Address - start), b.Data.Length);
        }
        // Overlapping blocks are allowed, and the later one wins. Any uncovered byte makes the
        // result null.
        return covered.All(c => c) ? img : null;
    }

    // ---- Składanie pliku -----------------------------------------------------

    /// <summary>Buduje plik VBF z bloków i szablonu nagłówka.</summary>
    /// <remarks>
    /// Szablon to zwykle nagłówek z re-packowanego pliku — aktualizujemy w nim
    /// zakres erase, liczby bloków/bajtów i file_checksum, zachowując resztę.
    /// </remarks>
    public static byte[] Build(string headerTemplate, IReadOnlyList<(uint address, byte[] data)> blocks,
                               IReadOnlyList<VbfRegion> erase)
    {
        using var body = new MemoryStream();
        foreach (var (addr, data) in blocks)
        {
            WriteBE32(body, addr);
            WriteBE32(body, (uint)data.Length);
            body.Write(data);
            ushort crc = Crc16(data);
            body.WriteByte((byte)(crc >> 8));
            body.WriteByte((byte)crc);
        }
        byte[] bodyBytes = body.ToArray();
        uint crcFile = Crc32(bodyBytes);

        // New lines follow the template's line-ending style.
        string nl = headerTemplate.Contains("\r\n") ? "\r\n" : "\n";
        string h = headerTemplate;

        // erase { ... };
        var erM = EraseRegex().Match(h);
        // VbfRegion is a record struct, so SequenceEqual compares Start and Length in order. When
        // they match, the template's original erase text is kept.
        var curErase = erM.Success ? RegionRegex().Matches(erM.Value).Select(m => new VbfRegion(Hex(m.Groups[1].Value), Hex(m.Groups[2].Value))).ToList() : null;
        if (curErase is null || !curErase.SequenceEqual(erase))
        {
            string entries = string.Join("," + nl, erase.Select(r => $"        {{ 0x{r.Start:X8}, 0x{r.Length:X8} }}"));
            string block = $"erase = {{ {nl}{entries}{nl}       }};";
            if (!erM.Success)
                h = InsertBeforeChecksum(h, $"       {block} {nl}{nl}", nl);
            else
                h = h[..erM.Index] + block + h[(erM.Index + erM.Length)..];
        }

        // licznik bloków / bajtów (tylko komentarze, ale utrzymujemy porządek)
        h = ReplaceNumberComment(h, "Blocks:", blocks.Count);
        // Summed as long so large images cannot overflow int.
        h = ReplaceNumberComment(h, "Bytes:", blocks.Sum(b => (long)b.data.Length));

        // file_checksum
        var csM = ChecksumRegex().Match(h);
        if (csM.Success)
        {
            // The value is rewritten only when it differs, so an unchanged checksum keeps its
            // original spelling.
            if (Hex(csM.Groups[1].Value) != crcFile)
                h = h[..csM.Groups[1].Index] + $"0x{crcFile:X8}" + h[(csM.Groups[1].Index + csM.Groups[1].Length)..];
        }
        else
        {
            string line = $"    file_checksum = 0x{crcFile:X8};{nl}";
            h = InsertBeforeClosingBrace(h, line);
        }

        byte[] hb = Encoding.Latin1.GetBytes(h);
        var file = new byte[hb.Length + bodyBytes.Length];
        hb.CopyTo(file, 0);
        bodyBytes.CopyTo(file, hb.Length);
        return file;
    }

    static string ReplaceNumberComment(string h, string key, long value)
    {
        // Only the first matching comment is updated. When there is none, the header is left
        // unchanged.
        var m = Regex.Match(h, @"//\s*" + Regex.Escape(key) + @"(\s*)(\d+)");
        return m.Success && m.Groups[2].Value != value.ToString(System.Globalization.CultureInfo.InvariantCulture)
            ? h[..m.Groups[2].Index] + value.ToString(System.Globalization.CultureInfo.InvariantCulture) + h[(m.Groups[2].Index + m.Groups[2].Length)..]
            : h;
    }

    static string InsertBeforeChecksum(string h, string text, string nl)
    {
        var m = Regex.Match(h, @"[ \t]*file_checksum");
        return m.Success ? h[..m.Index] + text + h[m.Index..] : InsertBeforeClosingBrace(h, text);
    }

    static string InsertBeforeClosingBrace(string h, string text)
    {
        // The last '}' is taken as the close of the header block.
        int i = h.LastIndexOf('}');
        return h[..i] + text + h[i..];
    }

    // ---- Szablon minimalny (gdy nie mamy oryginału) -------------------------

    /// <summary>Minimalny nagłówek VBF (gdy nie ma szablonu do łatki).</summary>
    public static string DefaultHeader(string partNumber, string partType, string nl = "\r\n") =>
        string.Join(nl, new[]
        {
            "vbf_version = 2.2;",
            "",
            "header {",
            "    // generated by CPEdit (no source VBF header available)",
            $"       sw_part_number = \"{partNumber}\";",
            $"       sw_part_type = {partType};",
            "       network = CAN_MS;",
            "       ecu_address = 0x720;",
            "       frame_format = CAN_STANDARD;",
            "       erase = { ", //         ← spacja celowo
            "       }; ", //                ← spacja celowo
            "",
            "    // Blocks:   0",
            "    // Bytes:    0",
            "",
            "    file_checksum = 0x00000000;",
            "}",
        });

    // ---- Parsowanie nagłówka -------------------------------------------------

    // Ręczne skanowanie nawiasów — regex na zbalansowane nawiasy nie działa,
    // a komentarze // i stringi trzeba pominąć.
    static int HeaderEnd(byte[] raw)
    {
        // The search for "header" covers only the first 64 KiB, but the scan then runs over the
        // whole of raw. Latin-1 maps each byte to one char, so a string index equals a byte
        // offset.
        var head = Encoding.Latin1.GetString(raw, 0, Math.Min(raw.Length, 65536));
        int pos = head.IndexOf("header", StringComparison.Ordinal);
        if (pos < 0) throw new InvalidDataException("VBF: brak sekcji header.");

        int depth = 0;
        bool inStr = false;
        for (; pos < raw.Length; pos++)
        {
            byte b = raw[pos];
            // Inside a string, braces and // are ignored until the next double quote.
            if (inStr) { if (b == '"') inStr = false; continue; }
            // komentarz // do końca linii (w stringach nie występują)
            if (b == '/' && pos + 1 < raw.Length && raw[pos + 1] == '/')
            {
                while (pos < raw.Length && raw[pos] != '\n') pos++;
                continue;
            }
            switch (b)
            {
                case (byte)'"': inStr = true; break;
                case (byte)'{': depth++; break;
                // Returns the offset just past the outermost closing brace. Every byte after it
                // counts as body, both for block parsing and for the file CRC.
                case (byte)'}': if (--depth == 0) return pos + 1; break;
            }
        }
        throw new InvalidDataException("VBF: nie znaleziono końca nagłówka.");
    }

    /// <summary>
    /// Big-endian: bytes 12 34 56 78 give 0x12345678.
    /// </summary>
    static uint BE32(byte[] d, int o) => (uint)(d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3]);

    static void WriteBE32(Stream s, uint v)
    {
        s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16));
        s.WriteByte((byte)(v >> 8));  s.WriteByte((byte)v);
    }

    // ---- CRC (poly 0x1021, init 0xFFFF) i CRC-32 (0xEDB88320) ---------------

    static readonly ushort[] Crc16Table = Enumerable.Range(0, 256).Select(n =>
    {
        int c = n << 8;
        // MSB-first (non-reflected) table for poly 0x1021. There is no final XOR, so empty data
        // yields 0xFFFF.
        for (int i = 0; i < 8; i++) c = (c & 0x8000) != 0 ? (c << 1) ^ 0x1021 : c << 1;
        return (ushort)c;
    }).ToArray();

    static readonly uint[] Crc32Table = Enumerable.Range(0, 256).Select(n =>
    {
        uint c = (uint)n;
        // Reflected table. With the init and final XOR of 0xFFFFFFFF, empty input yields 0.
        for (int i = 0; i < 8; i++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// <summary>CRC-16 bloku danych (poly 0x1021, init 0xFFFF).</summary>
    public static ushort Crc16(ReadOnlySpan<byte> d)
    {
        ushort crc = 0xFFFF;
        // The table is indexed by the top byte of the CRC combined with the input byte.
        foreach (byte b in d) crc = (ushort)((crc << 8) ^ Crc16Table[((crc >> 8) ^ b) & 0xFF]);
        return crc;
    }

    /// <summary>CRC-32 IEEE (zwykłe odwrócenie bitowe).</summary>
    public static uint Crc32(ReadOnlySpan<byte> d)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in d) crc = Crc32Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFF;
    }

    // ---- Regex ---------------------------------------------------------------

    [GeneratedRegex(@"^[ \t]*(\w+)\s*=\s*([^;]+);", RegexOptions.Multiline)]
    private static partial Regex FieldRegex();
    [GeneratedRegex(@"\{\s*(0x[0-9A-Fa-f]+)\s*,\s*(0x[0-9A-Fa-f]+)\s*\}")]
    private static partial Regex RegionRegex();
    /// <summary>
    /// Matches the whole erase = { {a,b}, ... }; statement, including an empty list, so the entire
    /// statement can be replaced in one step.
    /// </summary>
    [GeneratedRegex(@"erase\s*=\s*\{(?:\s*\{[^{}]*\}\s*,?)*\s*\}\s*;", RegexOptions.Singleline)]
    private static partial Regex EraseRegex();
    [GeneratedRegex(@"file_checksum\s*=\s*(0x[0-9A-Fa-f]+)\s*;")]
    private static partial Regex ChecksumRegex();
}
