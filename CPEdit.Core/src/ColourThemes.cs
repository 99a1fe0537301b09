/*
 * Finds 256-colour palette tables in a firmware image and turns them into theme menu choices.
 * Detect treats words holding a candidate's address as references and a run of at least four of
 * them as the theme menu. MenuOptionNames supplies option names from a record near the "Colour
 * themes" text. Choices built through withInit take their last colour from the start palette, the
 * first non-test candidate nothing points to.
 */
namespace CPEdit.Core;

/// <summary>Pozycja w menu motywów kolorystycznych; <see cref="Night"/> oznacza wariant nocny.</summary>
public sealed record ThemeChoice(int Option, string Name, bool Night, Palette Palette, uint Source, string Note)
{
    /// <summary>
    /// Menu entries show "option · name", with " · noc" for night variants. Entries with a negative
    /// Option, which Detect uses for palettes outside the menu, show only the name.
    /// </summary>
    public string Label => Option < 0 ? Name : $"{Option} · {Name}{(Night ? " · noc" : "")}";
    public override string ToString() => Label;
}

/// <summary>Motywy kolorystyczne firmware'u: cztery pierwsze pozycje menu to
/// opcja 0/1 × dzień/noc.</summary>
public static class ColourThemes
{
    /// <summary>Paleta plansz testowych: czerń/czerwień/biel na początku.</summary>
    public static bool IsTestPalette(uint[] c) => c[0] == 0 && c[1] == 0xFF0000 && c[2] == 0xFFFFFF;

    public static List<Palette> FindCandidates(FlashBlock main)
    {
        var result = new List<Palette>();
        byte[] d = main.Data;
        for (int i = 0; i + 1024 <= d.Length; i += 4)
        {
            // Words are read big-endian at every 4-byte step where 1024 bytes still fit. A table
            // qualifies when its first three words are 0xFF00FF, nonzero, 0 or 0, 0xFF, 0xFFFFFF.
            uint ftr = Word(d, i), trg = Word(d, i + 4), pad = Word(d, i + 8);
            bool rule1 = ftr == 0xFF00FF && pad == 0 && trg != 0;
            bool rule2 = ftr == 0 && trg == 0xFF && pad == 0xFFFFFF;
            if (!rule1 && !rule2) continue;
            bool padZero = true;
            // The top byte of all 256 words must also be zero, so every entry is a 24-bit value,
            // and one stray high byte discards the table.
            for (int k = 0; k < 256 && padZero; k++) padZero = d[i + 4 * k] == 0;
            if (!padZero) continue;
            result.Add(Palette.Read(main, main.Base + (uint)i, 256, $"0x{main.Base + (uint)i:X5}"));
        }
        return result;
    }

    private static uint Word(byte[] d, int o) => (uint)d[o] << 24 | (uint)d[o + 1] << 16 | (uint)d[o + 2] << 8 | d[o + 3];

    public static List<ThemeChoice> Detect(FlashBlock main)
    {
        List<Palette> candidates = FindCandidates(main);
        var byAddr = candidates.ToDictionary(p => p.Address);
        byte[] d = main.Data;
        // Referencje: każde 32-bitowe słowo wskazujące na kandydata.
        var refs = new List<(int off, uint addr)>();
        for (int i = 0; i + 4 <= d.Length; i += 4)
        {
            uint v = Word(d, i);
            if (byAddr.ContainsKey(v)) refs.Add((i, v));
        }
        HashSet<uint> referenced = refs.Select(r => r.addr).ToHashSet();
        // Paleta startowa = pierwszy kandydat bez żadnej referencji (poza paletą testową).
        Palette? init = candidates.FirstOrDefault(p => !referenced.Contains(p.Address) && !IsTestPalette(p.Colors));
        // Menu: ciągła tablica co najmniej 4 referencji, z pierwszeństwem dla tej z paletą testową.
        var groups = new List<List<(int off, uint addr)>>();
        for (int i = 0; i < refs.Count; i++)
        {
            var run = new List<(int off, uint addr)> { refs[i] };
            while (i + 1 < refs.Count && refs[i + 1].off == refs[i].off + 4) run.Add(refs[++i]);
            groups.Add(run);
        }
        // Runs shorter than four are ignored. OrderByDescending is stable, so among runs ranked
        // alike the earliest in the image wins.
        List<(int off, uint addr)>? pool = groups.Where(r => r.Count >= 4).OrderByDescending(r => r.Any(a => IsTestPalette(byAddr[a.addr].Colors))).FirstOrDefault();
        uint? test = candidates.FirstOrDefault(p => IsTestPalette(p.Colors))?.Address;
        // The first four non-test addresses in the menu run are read as option 0 day, option 0
        // night, option 1 day and option 1 night.
        List<uint> baseFour = pool?.Select(a => a.addr).Where(a => !IsTestPalette(byAddr[a].Colors)).Take(4).ToList() ?? new();
        // Runs of two or more outside the menu supply further options, numbered from 2 in image
        // order, with duplicates, the test palette and the menu four removed.
        List<uint> others = groups.Where(r => !ReferenceEquals(r, pool) && r.Count >= 2)
            .SelectMany(r => r).Where(a => !IsTestPalette(byAddr[a.addr].Colors) && !baseFour.Contains(a.addr)).Select(a => a.addr).Distinct().ToList();
        List<string> names = MenuOptionNames(main);
        string optName(int opt) => opt < names.Count ? names[opt] : $"opcja {opt}";
        // Ostatni kolor palety pochodzi z palety startowej.
        Palette withInit(uint a, string label) { uint[] cols = (uint[])byAddr[a].Colors.Clone(); if (init != null) cols[255] = init.Colors[255]; return new Palette(a, cols, label); }
        var res = new List<ThemeChoice>();
        void add(int opt, uint a, bool night, string note) { string n = optName(opt); res.Add(new ThemeChoice(opt, n, night, withInit(a, $"{n}{(night ? " (noc)" : "")} @0x{a:X5}"), a, note)); }
        // Only a full set of four yields options 0 and 1, and a night palette identical to its day
        // palette is not listed.
        if (baseFour.Count == 4)
        {
            add(0, baseFour[0], false, "opcja 0, dzień");
            if (!byAddr[baseFour[1]].Colors.AsSpan().SequenceEqual(byAddr[baseFour[0]].Colors)) add(0, baseFour[1], true, "opcja 0, przyciemniona (noc)");
            add(1, baseFour[2], false, "opcja 1, dzień");
            if (!byAddr[baseFour[3]].Colors.AsSpan().SequenceEqual(byAddr[baseFour[2]].Colors)) add(1, baseFour[3], true, "opcja 1, przyciemniona (noc)");
        }
        for (int k = 0; k < others.Count; k++) add(2 + k, others[k], false, $"opcja {2 + k}");
        if (test is uint t) res.Add(new ThemeChoice(-1, "Skala szarości (plansze testowe" + (others.Count == 0 && baseFour.Count == 4 ? ", opcja 2)" : ", domyślna)"), false,
                                                    withInit(t, $"Skala szarości @0x{t:X5}"), t, "paleta testowa"));
        if (init != null && !res.Any(r => r.Palette.Colors.AsSpan().SequenceEqual(init.Colors)))
            res.Add(new ThemeChoice(-1, "Startowa (.data)", false, new Palette(init.Address, init.Colors, $"Startowa @0x{init.Address:X5}"), init.Address, "przed wyborem motywu"));
        // Pozostali, nieprzypisani kandydaci.
        foreach (Palette p in candidates.Where(p => !res.Any(r => r.Source == p.Address || r.Palette.Colors.AsSpan(0, 255).SequenceEqual(p.Colors.AsSpan(0, 255))) && !ReferenceEquals(p, init) && p.Address != test))
            res.Add(new ThemeChoice(-1, $"Paleta 0x{p.Address:X5}", false, withInit(p.Address, $"0x{p.Address:X5}"), p.Address, "nieprzypisana"));
        return res;
    }

    /// <summary>Nazwy opcji z wbudowanego menu motywów: rekord wskazujący na tekst „Colour themes”,
    /// pozycje co 72 bajty, nazwy odczytywane przez <c>ClusterText</c>. Brak menu w obrazie → pusta lista.</summary>
    public static List<string> MenuOptionNames(FlashBlock main)
    {
        byte[] anchor = "Colour themes"u8.ToArray();
        byte[] d = main.Data;
        var best = new List<string>();
        for (int i = 0; ; i++)
        {
            // Every occurrence of the text is tried. After i += found, the loop's i++ moves the
            // search past the current match.
            int found = d.AsSpan(i).IndexOf(anchor);
            if (found < 0) break;
            i += found;
            uint rec = main.Base + (uint)i;
            for (int t0 = 0; t0 + 4 <= d.Length; t0 += 4)
            {
                uint v = Word(d, t0);
                // A word pointing at the text or up to 16 bytes before it is taken as the start of
                // a menu record.
                if (v > rec || rec - v > 16) continue;
                var names = new List<string>();
                // Entries begin 28 bytes into the record and repeat every 72 bytes, up to eight of
                // them. Each entry needs eleven words pointing inside the image at a nonzero byte,
                // and the first entry that fails ends the list.
                for (int e = t0 + 28; e + 44 <= d.Length && names.Count < 8; e += 72)
                {
                    uint nameAddr = Word(d, e);
                    bool refsValid = true;
                    for (int j = 0; j < 11 && refsValid; j++)
                        refsValid = main.Contains(Word(d, e + 4 * j), 1) && d[main.Off(Word(d, e + 4 * j))] != 0;
                    if (!refsValid) break;
                    names.Add(ClusterText.Read(main, nameAddr));
                }
                // The record giving the most names wins, and on a tie the earlier one is kept.
                if (names.Count > best.Count) best = names;
            }
        }
        return best;
    }
}
