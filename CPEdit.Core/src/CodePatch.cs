/*
 * Parses patch files of "address: old bytes -> new bytes # note" lines into PatchEntry records,
 * rejects malformed or overlapping entries, and applies them to a FlashBlock. Apply calls StateOf
 * before writing, so nothing is written unless every entry is either untouched or already patched.
 * It calls StateOf again afterwards to confirm that each entry now reads as its new bytes.
 */
using System.Text.RegularExpressions;

namespace CPEdit.Core;

/// <summary>Łatki kodu: <c>0x023600: 2B E0 -> 2B DD  # opis</c>.</summary>
public static partial class CodePatch
{
    /// <summary>
    /// Group 1 is the hex address with optional 0x, groups 2 and 3 are the old and new bytes, and
    /// group 4 is the optional note after "#". The byte groups are lazy, so spaces before "-&gt;"
    /// or "#" stay out of them.
    /// </summary>
    [GeneratedRegex(@"^\s*(?:0x)?([0-9A-Fa-f]+)\s*:\s*([0-9A-Fa-f\s]+?)\s*->\s*([0-9A-Fa-f\s]+?)\s*(?:#\s*(.*))?$")]
    private static partial Regex LineRx();

    public static List<PatchEntry> Parse(string path)
    {
        var list = new List<PatchEntry>();
        string[] lines = File.ReadAllLines(path);
        for (int n = 0; n < lines.Length; n++)
        {
            string line = lines[n].Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            Match m = LineRx().Match(line);
            if (!m.Success) throw new FormatException($"{Path.GetFileName(path)}:{n + 1}: niezrozumiała linia: {line}");
            byte[] old = Hex(m.Groups[2].Value), nw = Hex(m.Groups[3].Value);
            if (old.Length != nw.Length || old.Length == 0)
                throw new FormatException($"{Path.GetFileName(path)}:{n + 1}: STARE i NOWE muszą mieć tę samą, niezerową długość");
            list.Add(new PatchEntry(uint.Parse(m.Groups[1].Value, System.Globalization.NumberStyles.HexNumber),
                                    old, nw, m.Groups[4].Value.Trim(), Path.GetFileName(path), n + 1));
        }
        CheckOverlap(list);
        return list;
    }

    /// <summary>Wspólna polityka nakładania (także między plikami).</summary>
    public static void CheckOverlap(IEnumerable<PatchEntry> entries)
    {
        // After sorting by address, each entry must start at or past the end of the one before it.
        // For example, 0x100 with two bytes ends at 0x102, so a following entry at 0x101 is
        // rejected while one at 0x102 is allowed.
        List<PatchEntry> list = entries.OrderBy(e => e.Address).ToList();
        for (int i = 1; i < list.Count; i++)
            if (list[i].Address < list[i - 1].Address + list[i - 1].Old.Length)
                throw new FormatException($"{list[i].Source}:{list[i].Line}: nakłada się na {list[i - 1].Source}:{list[i - 1].Line}");
    }

    private static byte[] Hex(string s)
    {
        // Whitespace between byte pairs is dropped before the digit count is checked, so "2B E0"
        // and "2BE0" parse alike but "2B E" fails.
        s = Regex.Replace(s, @"\s+", "");
        if (s.Length % 2 != 0) throw new FormatException("nieparzysta liczba cyfr hex: " + s);
        return Convert.FromHexString(s);
    }

    public static PatchState StateOf(FlashBlock b, PatchEntry e)
    {
        if (!b.Contains(e.Address, e.Old.Length)) return PatchState.Mismatch;
        ReadOnlySpan<byte> cur = b.Span(e.Address, e.Old.Length);
        if (cur.SequenceEqual(e.Old)) return PatchState.Clean;
        return cur.SequenceEqual(e.New) ? PatchState.Applied : PatchState.Mismatch;
    }

    /// <returns>(zmienionych, już było).</returns>
    public static (int Applied, int AlreadyApplied) Apply(FlashBlock b, IReadOnlyList<PatchEntry> entries)
    {
        CheckOverlap(entries);
        // All mismatches are gathered and reported together before any write, so an image that
        // fits only some entries is left unchanged.
        List<PatchEntry> bad = entries.Where(e => StateOf(b, e) == PatchState.Mismatch).ToList();
        if (bad.Count > 0)
            throw new InvalidDataException("Obraz nie pasuje do łatki (inna wersja softu?):\n" + string.Join("\n",
                bad.Select(e => $"  {e.Source}:{e.Line} 0x{e.Address:X5}: jest {(b.Contains(e.Address, e.Old.Length) ? Convert.ToHexString(b.Span(e.Address, e.Old.Length)) : "poza obrazem")}, " +
                                $"oczekiwano {Convert.ToHexString(e.Old)}")));
        int applied = 0, already = 0;
        foreach (PatchEntry e in entries)
        {
            // Already-patched entries are counted and skipped, so applying the same patch again
            // writes nothing and returns (0, n).
            if (StateOf(b, e) == PatchState.Applied) { already++; continue; }
            b.Write(e.Address, e.New);
            applied++;
        }
        if (entries.Any(e => StateOf(b, e) != PatchState.Applied))
            throw new InvalidOperationException("Weryfikacja po nałożeniu łatki nie powiodła się.");
        return (applied, already);
    }
}

/// <summary>One patch line: address, expected old bytes, new bytes, the "#" note, and where it came from.</summary>
public sealed record PatchEntry(uint Address, byte[] Old, byte[] New, string Note, string Source, int Line);
