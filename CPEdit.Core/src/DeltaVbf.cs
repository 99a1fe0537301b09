using System.IO;

namespace CPEdit.Core;

/// <summary>
/// Tworzy plik VBF zawierający TYLKO zmienione fragmenty (delta) między dwoma obrazami tego
/// samego obszaru flasha. Plik jest weryfikowany (blok po bloku + CRC pliku + złożenie
/// z testem regionu erase) zanim cokolwiek opuści program. Wgranie delty na obraz bazowy
/// daje obraz z modyfikacją. Delta NIE zadziała na inny bazowy firmware.
/// </summary>
public static class DeltaVbf
{
    /// <summary>Jedna ciągła zmieniona sekwencja w obrazie (adres, stara i nowa zawartość).</summary>
    public sealed record Change(uint Start, byte[] Old, byte[] New);

    /// <summary>Wynik delty: gotowy złożony plik, zmiany, regiony erase, liczba zmienionych bajtów.</summary>
    public sealed record Result(byte[] Vbf, IReadOnlyList<Change> Changes, IReadOnlyList<VbfRegion> Regions, int ChangedBytes);

    /// <summary>
    /// Sekwencje różniące <paramref name="oldB"/> od <paramref name="newB"/> (te same obszary).
    /// Sekwencje rozdzielone najwyżej 2 niezmienionymi bajtami są scalane:
    /// krótkie przerwy nie opłacają się ani rozmiarem bloku, ani czasem flashowania.
    /// </summary>
    public static IReadOnlyList<Change> Diff(FlashBlock oldB, FlashBlock newB)
    {
        // Both images must share base address and length, so one index addresses the same flash
        // byte in each.
        Check(oldB, newB);
        var result = new List<Change>();
        int n = newB.Data.Length, i = 0;
        while (i < n)
        {
            if (oldB.Data[i] == newB.Data[i]) { i++; continue; }
            int start = i, lastDiff = i;
            i++;
            // Keep scanning while the distance from the last differing byte is at most 3, which
            // bridges up to 2 equal bytes. Differences at 10 and 13 form one change; at 10 and 14
            // they form two.
            while (i < n && i - lastDiff <= 3)
            {
                if (oldB.Data[i] != newB.Data[i]) lastDiff = i;
                i++;
            }
            // Rewind to just past the last difference so trailing equal bytes stay out of the
            // change. They are rescanned and skipped by the equality test.
            i = lastDiff + 1;
            // Start is an absolute flash address: base plus offset.
            result.Add(new Change(newB.Base + (uint)start, oldB.Data[start..i], newB.Data[start..i]));
        }
        return result;
    }

    /// <summary>Budowa i ZŁOŻENIE VBF-a z delty: bloki = sektory PBL dotknięte zmianami (scalone),
    /// nagłówek z obrazu <paramref name="newB"/> (musi być VBF-em). Zwraca wynik po weryfikacji
    /// CRC i porównaniu ze spodziewaną zawartością. <paramref name="maxBlocks"/> &gt; 0 wymusza
    /// ograniczenie liczby bloków: sąsiednie, najbliżej siebie leżące regiony łączone są
    /// (rozmiar rośnie, bo zmienione są całe sektory, ale obraz zostaje identyczny).</summary>
    public static Result Build(FlashBlock oldB, FlashBlock newB, int maxBlocks = 0)
    {
        var changes = Diff(oldB, newB);
        if (changes.Count == 0) throw new InvalidDataException("Obrazy są identyczne – brak delty.");
        // Every sector touched by a change becomes a region; neighbouring changes may yield the
        // same sector, so the regions are merged next.
        var regions = changes.SelectMany(c => FlashSectors.Covering(c.Start, (uint)c.New.Length)).ToList();
        // The sector map can reach past this image; such a delta is rejected rather than
        // truncated.
        if (regions.Any(x => x.Start < newB.Base || x.End > newB.End))
            throw new InvalidDataException("Zmiana poza obszarem obrazu / mapą sektorów PBL.");
        var merged = FlashSectors.Merge(regions);
        // Join the pair of neighbours with the smallest gap until the count fits. On ties the
        // earlier pair wins.
        while (maxBlocks > 0 && merged.Count > maxBlocks)
        {
            int best = 0;
            for (int i = 1; i + 1 < merged.Count; i++)
                if (Gap(merged, i) < Gap(merged, best)) best = i;
            // The joined region runs from the first start to the second end. 0x1000+0x1000 and
            // 0x3000+0x1000 become 0x1000+0x3000. Gap bytes come from the new image, so the result
            // is unchanged.
            merged[best] = merged[best] with { Length = merged[best + 1].Start + merged[best + 1].Length - merged[best].Start };
            merged.RemoveAt(best + 1);
        }
        // Bloki piszemy w całych scalonych regionach, także tam, gdzie sektory są zerowe.
        var blocks = merged.Select(r => (r.Start, newB.Data[newB.Off(r.Start)..(newB.Off(r.Start) + (int)r.Length)])).ToList();
        // Header text is taken only from a VBF-loaded image; a raw dump has none and is rejected
        // here.
        string header = newB.Vbf?.HeaderText ?? throw new InvalidDataException("Nowy obraz musi być VBF (potrzebny nagłówek).");
        byte[] vbf = VbfFile.Build(header, blocks, merged);
        var parsed = VbfFile.Parse(vbf);
        // Round trip: the built file must parse back with valid CRCs and checksum, the same block
        // count and exactly the merged erase list.
        if (!parsed.AllCrcOk || !parsed.FileChecksumOk || parsed.Blocks.Count != blocks.Count
            || !parsed.Erase.SequenceEqual(merged))
            throw new InvalidDataException("Weryfikacja delty (CRC / erase) nie powiodła się – nic nie zapisano.");
        // Spodziewany wynik: stary obraz z nałożonymi blokami = nowy obraz.
        var check = (byte[])oldB.Data.Clone();
        // Block addresses are absolute, so subtract the old base to get the array offset.
        foreach (var b in parsed.Blocks) b.Data.CopyTo(check, (int)(b.Address - oldB.Base));
        if (!check.AsSpan().SequenceEqual(newB.Data))
            throw new InvalidDataException("Stary obraz + delta ≠ nowy obraz – nic nie zapisano.");
        // ChangedBytes includes up to 2 equal bytes bridged inside each change.
        return new Result(vbf, changes, merged, changes.Sum(c => c.New.Length));
    }

    /// <summary>Odległość między regionami k i k+1 (luka, która zniknie przy scaleniu).</summary>
    private static uint Gap(List<VbfRegion> r, int k) => r[k + 1].Start - (r[k].Start + r[k].Length);

    private static void Check(FlashBlock a, FlashBlock b)
    {
        if (a.Base != b.Base || a.Data.Length != b.Data.Length)
            throw new InvalidDataException($"Różne obszary: 0x{a.Base:X8}+0x{a.Data.Length:X} vs 0x{b.Base:X8}+0x{b.Data.Length:X}.");
    }
}
