/*
 * Describes the 2048-byte EEPROM and checks edited images before they are written. The full field
 * list is parsed from the embedded eeprom_map.json on first access to All and kept for later
 * calls. ConfigFields is rebuilt on every access. It puts the Extra entries first and adds JSON
 * fields from ConfigGroups that do not overlap an Extra entry. It then drops any field overlapping
 * a Protected range or whose start address is in EepromView.Hidden, and passes the rest through
 * EepromView.Apply. Ranges are compared as half-open [Addr, End), so a field spanning 0x00B–0x00D
 * hits the 0x000–0x00C header, while one starting at 0x00C does not.
 */
using System.Text.Json;

namespace IpcFlash.Core;

/// <summary>
/// EEPROM map: 2048 bytes.
/// All offsets relative to the start of the EEPROM.
/// </summary>
public static class EepromMap
{
    public const int Size = 0x800;
    public const uint PblWindow = 0x60000000;

    /// <summary>
    /// Which fields of EEPROM belong to protected blocks (header version,
    /// dashboard software P/N, VIN, ODO, hardware / serial numbers).
    /// Writing from IpcFlash is allowed only to editable fields.
    /// </summary>
    public static readonly (int Addr, int End, string Desc)[] Protected =
    [
        (0x000, 0x00C, Lang.L("nagłówka / wersji układu danych", "header / data layout version")),
        (0x020, 0x024, Lang.L("znacznika bloku", "block marker")),
        (0x39D, 0x3D1, Lang.L("numerów oprogramowania", "software part numbers")),
        (0x3F2, 0x414, Lang.L("VIN-u", "VIN")),
        (0x770, 0x790, Lang.L("przebiegu", "odometer")),
        (0x790, 0x7F0, Lang.L("numerów sprzętu / seryjnych", "hardware / serial numbers")),
    ];

    /// <summary>Configuration groups.</summary>
    public static readonly string[] ConfigGroups =
    [
        "Konfiguracja CCC", "Konfiguracja bitowa (As-Built)", "Ustawienia", "Wskazówki", "Wyświetlacz",
    ];

    /// <summary>Fields not present in the JSON.</summary>
    public static readonly EeField[] Extra =
    [
        new(0x097, 1, "flag", "Ustawienia",
            Lang.L("Tarcza prędkościomierza", "Speedometer dial"),
            Lang.L("EEPROM 0x097 bit 0 (RAM 0x400000BB). Zmienia tylko jednostkę wyświetlania, nie wartość przebiegu. Działa po zimnym starcie (IpcFlash robi reset po zapisie). Jednostki komputera pokładowego to osobne ustawienie (0x150).", "EEPROM 0x097 bit 0 (RAM 0x400000BB). Changes only the display unit, not the odometer value. Takes effect after a cold start (IpcFlash resets the cluster after writing). Trip computer units are a separate setting (0x150)."),
            Array.Empty<int>(), new Dictionary<int, string>())
        { FlagBit = 0, OnLabel = Lang.L("km/h (przebieg w km)", "km/h (odometer in km)"), OffLabel = Lang.L("mph (przebieg w milach)", "mph (odometer in miles)") }
    ];

    /// <summary>
    /// Cache behind All; null until the first access, after which Load is not called again.
    /// </summary>
    private static IReadOnlyList<EeField>? _all;
    public static IReadOnlyList<EeField> All => _all ??= Load();

    /// <summary>Fields for the Configuration tab (CCC, settings, gauges, display).</summary>
    public static IReadOnlyList<EeField> ConfigFields => Extra.Concat(All
        .Where(f => ConfigGroups.Contains(f.Group) && !Extra.Any(x => x.Addr < f.End && x.End > f.Addr)))
        .Where(f => !Protected.Any(p => f.Addr < p.End && f.End > p.Addr))
        .Where(f => !EepromView.Hidden.Contains(f.Addr))
        .Select(EepromView.Apply)
        .ToList();

    private static List<EeField> Load()
    {
        // The resource is looked up by the exact name "eeprom_map.json"; a null stream means it is
        // not embedded, and loading fails with an error instead of yielding an empty map.
        using var s = typeof(EepromMap).Assembly.GetManifestResourceStream("eeprom_map.json")
            ?? throw new InvalidOperationException(Lang.L("brak wbudowanego eeprom_map.json", "embedded eeprom_map.json is missing"));
        using var doc = JsonDocument.Parse(s);
        var list = new List<EeField>();
        // Each entry must have addr, len, type, group and name, since GetProperty throws when one
        // is absent; allowed, bits and note are optional, and null strings fall back to "hex" for
        // type and "" elsewhere.
        foreach (var e in doc.RootElement.GetProperty("fields").EnumerateArray())
        {
            // A missing allowed array gives an empty list, which EepromView.Apply turns into a
            // plain u8 for enum fields.
            var allowed = e.TryGetProperty("allowed", out var al)
                ? al.EnumerateArray().Select(x => x.GetInt32()).ToList()
                : new List<int>();
            var bits = new Dictionary<int, string>();
            // Bit numbers come from JSON property names such as "3"; names that do not parse as an
            // integer are skipped, and a repeated number keeps the last value.
            if (e.TryGetProperty("bits", out var bs))
                foreach (var b in bs.EnumerateObject())
                    if (int.TryParse(b.Name, out int k)) bits[k] = b.Value.GetString() ?? "";
            list.Add(new EeField(
                e.GetProperty("addr").GetInt32(),
                e.GetProperty("len").GetInt32(),
                e.GetProperty("type").GetString() ?? "hex",
                e.GetProperty("group").GetString() ?? "",
                e.GetProperty("name").GetString() ?? "",
                e.TryGetProperty("note", out var nn) ? nn.GetString() ?? "" : "",
                allowed,
                bits));
        }
        return list;
    }

    /// <summary>Throws when a byte of a protected block differs from the original dump.</summary>
    public static void CheckWritable(ReadOnlySpan<byte> orig, ReadOnlySpan<byte> cur)
    {
        // Only bytes inside Protected ranges are compared, and i stays below cur.Length; orig is
        // read at the same index, so it must be at least as long as cur. The first difference
        // stops the check, e.g. a change at 0x3F5 reports "EEPROM 0x3F5" with the VIN description.
        foreach (var (a, e, desc) in Protected)
            for (int i = a; i < e && i < cur.Length; i++)
                if (cur[i] != orig[i])
                    throw new InvalidOperationException(Lang.L($"EEPROM 0x{i:X3} należy do {desc} – tutaj nie można go zapisać", $"EEPROM 0x{i:X3} is part of the {desc} – it cannot be written here"));
    }

    /// <summary>Consecutive changed EEPROM fragments (runs closer than mergeGap merge into one).</summary>
    public static List<(int Addr, byte[] Data)> ChangedRuns(ReadOnlySpan<byte> orig, byte[] cur, int mergeGap = 8)
    {
        // Runs are half-open (start, end) pairs; a new difference either extends the last run or
        // opens a new one.
        var runs = new List<(int a, int e)>();
        for (int i = 0; i < cur.Length; i++)
            if (cur[i] != orig[i])
            {
                // The gap is measured from the end of the last run: with mergeGap 8, changes at
                // 0x10 and 0x18 (gap 0x18 − 0x11 = 7) form one run 0x10–0x18, while a change at
                // 0x1A (gap 9) would start a new run. Merged runs carry the unchanged bytes in
                // between, taken from cur.
                if (runs.Count > 0 && i - runs[^1].e <= mergeGap) runs[^1] = (runs[^1].a, i + 1);
                else runs.Add((i, i + 1));
            }
        // Each run's bytes are copied out of cur by the range slice; when nothing differs the list
        // is empty.
        return runs.Select(r => (r.a, cur[r.a..r.e])).ToList();
    }
}
