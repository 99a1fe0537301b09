/*
 * Checks the rule code that needs no bus: erase planning and image checks in Flasher, the EEPROM's
 * protected blocks, change runs and field map, and the English phrase map. Images are built with
 * StandIn.Vbf, so they pass through the same VBF loader as real files. Tests that compare message
 * texts set English first.
 */
using CPEdit.Core;
using IpcFlash.Core;

namespace IpcFlash.Core.Tests;

/// <summary>The rules the bus jobs rest on: erase plans, pre-write validation, the EEPROM map and its texts.</summary>
public class RulesTests
{
    /// <summary>
    /// Builds an EXE image from blocks with optional erase ranges.
    /// </summary>
    static VbfImage Img(IReadOnlyList<(uint, byte[])> blocks, params VbfRegion[] erase) => StandIn.Vbf("EXE", blocks, erase);

    [Fact]
    public void PlanErase_SnapsToSectorsAndRefusesOutsideFlash()
    {
        // A 0x100 block at 0x5800 with erase range 0x5800..0x6800 touches the sectors at 0x5000
        // and 0x6000, so the plan widens to 0x5000 with length 0x2000.
        var plan = Flasher.PlanErase(Img([(0x5800, new byte[0x100])], new VbfRegion(0x5800, 0x1000)));
        Assert.Equal([new EraseRegion(0x5000, 0x2000)], plan);
        // Without erase ranges the blocks decide; adjacent sectors merge.
        Assert.Equal([new EraseRegion(0x30000000, 0x4000)], Flasher.PlanErase(Img([(0x30000000, new byte[0x3000])])));
        // 0x200000 lies outside flash, so planning throws.
        Assert.Throws<UdsException>(() => Flasher.PlanErase(Img([(0x200000, new byte[4])])));
    }

    [Theory]
    [InlineData(0x5002u, 0x1000, "word-aligned")]
    [InlineData(0x5000u, 0x800, "no data for")]
    [InlineData(0x30000000u, 0x1000, "not inside any erase region")]
    public void ValidatePlan_RefusesUnsafeImages(uint addr, int len, string why)
    {
        Lang.Set("en");
        // Each case breaks one rule against the region 0x5000..0x6000: 0x5002 is not word-aligned,
        // 0x800 bytes leave half the region without data, and 0x30000000 lies outside the region.
        var img = Img([(addr, new byte[len])], new VbfRegion(0x5000, 0x1000));
        var e = Assert.Throws<UdsException>(() => Flasher.ValidatePlan(img, [new EraseRegion(0x5000, 0x1000)]));
        Assert.Contains(why, e.Message);
    }

    [Fact]
    public void ValidatePlan_RefusesPartialSectorsOverlapsAndEmptyImages()
    {
        Lang.Set("en");
        var img = Img([(0x5000, new byte[0x1000])]);
        // 0x800 is half of a 0x1000 sector, so it is not a whole number of sectors.
        Assert.Contains("whole number", Assert.Throws<UdsException>(() => Flasher.ValidatePlan(img, [new EraseRegion(0x5000, 0x800)])).Message);
        Assert.Contains("zero length", Assert.Throws<UdsException>(() => Flasher.ValidatePlan(img, [new EraseRegion(0x5000, 0)])).Message);
        // 0x5000 + 0x2000 reaches past 0x6000, so the two regions overlap.
        Assert.Contains("overlap", Assert.Throws<UdsException>(() =>
            Flasher.ValidatePlan(img, [new EraseRegion(0x5000, 0x2000), new EraseRegion(0x6000, 0x1000)])).Message);
        // The blocks 0x5000..0x6000 and 0x5800..0x6000 overlap each other.
        var overlapping = Img([(0x5000, new byte[0x1000]), (0x5800, new byte[0x800])]);
        Assert.Contains("blocks", Assert.Throws<UdsException>(() => Flasher.ValidatePlan(overlapping, [new EraseRegion(0x5000, 0x1000)])).Message);
        // A plan made by PlanErase passes ValidatePlan for the same image.
        Flasher.ValidatePlan(img, Flasher.PlanErase(img));
    }

    [Fact]
    public void ValidateAll_RefusesImagesThatEraseTheSameArea()
    {
        Lang.Set("en");
        var a = Img([(0x5000, new byte[0x1000])]);
        var b = Img([(0x5000, new byte[0x2000])]);
        // Both images start at 0x5000, so their plans share 0x5000..0x6000. An empty list is
        // refused too, while images at 0x5000 and 0x6000 pass.
        Assert.Contains("erase the same area", Assert.Throws<UdsException>(() => Flasher.ValidateAll([a, b])).Message);
        Assert.Throws<UdsException>(() => Flasher.ValidateAll([]));
        Flasher.ValidateAll([a, Img([(0x6000, new byte[0x1000])])]);
    }

    [Fact]
    public void WriteFull_RefusesBlocksOfTheOtherArea()
    {
        var flasher = new Flasher(new Uds(new Recording()));
        var ext = Img([(0x30000000, new byte[0x2000])]);
        // Main is given a block at 0x30000000, which lies in the external area, and must throw.
        Assert.Throws<UdsException>(() => flasher.WriteFull(FlashTarget.Main, ext));
    }

    /// <summary>A channel that answers nothing: any request fails.</summary>
    sealed class Recording : IUdsChannel
    {
        public byte[] Transact(ReadOnlySpan<byte> request, int timeoutMs) => throw new UdsException("no bus");
        public byte[] Receive(int timeoutMs) => throw new UdsException("no bus");
    }

    [Fact]
    public void Eeprom_CheckWritableGuardsProtectedBlocks()
    {
        Lang.Set("en");
        var orig = new byte[EepromMap.Size];
        var cur = (byte[])orig.Clone();
        // 0x151 is an editable field, so changing it passes; 0x3F2 lies in a protected block, and
        // the error names that address.
        cur[0x151] = 6;
        EepromMap.CheckWritable(orig, cur);
        cur[0x3F2] = (byte)'W';
        Assert.Contains("0x3F2", Assert.Throws<InvalidOperationException>(() => EepromMap.CheckWritable(orig, cur)).Message);
    }

    [Fact]
    public void Eeprom_ChangedRunsMergeCloseChanges()
    {
        var orig = new byte[EepromMap.Size];
        var cur = (byte[])orig.Clone();
        cur[0x10] = 1; cur[0x18] = 2; cur[0x40] = 3;
        // Changes 8 bytes apart join into one run from 0x10 through 0x18, nine bytes long and
        // ending with the value 2. The gap before 0x40 is too wide, so 0x40 starts a second run.
        var runs = EepromMap.ChangedRuns(orig, cur);
        Assert.Equal([0x10, 0x40], runs.Select(r => r.Addr));
        Assert.Equal(9, runs[0].Data.Length);
        Assert.Equal(2, runs[0].Data[^1]);
    }

    [Fact]
    public void Eeprom_MapLoadsAndEveryFieldGetsItsEditor()
    {
        Lang.Set("en");
        // Fields are keyed by address, and each Type string picks the editor the window builds for
        // it.
        var f = EepromMap.ConfigFields.ToDictionary(x => x.Addr);
        Assert.Equal("flag", f[0x097].Type);
        Assert.Equal("flag", f[0x150].Type);
        Assert.Equal("curve", f[0x026].Type);
        Assert.Equal("ccclist", f[0x37F].Type);
        Assert.Equal("hex", f[0x5F6].Type);
        Assert.Equal("u16", f[0x37A].Type);
        Assert.Equal("enum", f[0x151].Type);
        Assert.Equal("Galaxy", f[0x151].ValueLabels[5]);
        Assert.Equal("CCC: vehicle model", f[0x151].Name);
        var bits = f[0x134];
        Assert.Equal("bits", bits.Type);
        Assert.Equal("EE08, byte 3", bits.Name);
        Assert.Equal("can_mm_enable_by_cfg", bits.Bits[3]);
        Assert.StartsWith("Whole byte also read by: can_mm_enable_by_cfg, get_time", bits.Note);
        Assert.Contains(3, bits.BitMeaning.Keys);
        Assert.DoesNotContain(0x156, f.Keys);
        Assert.All(f.Values, x => Assert.Contains(x.Group, EepromMap.ConfigGroups));
        // No field overlaps a protected block; the ranges are compared as half-open [Addr, End).
        Assert.All(f.Values, x => Assert.DoesNotContain(EepromMap.Protected, p => x.Addr < p.End && x.End > p.Addr));
    }

    [Fact]
    public void Lang_MapsPhrasesOnlyInEnglish()
    {
        // In Polish, Map returns its text unchanged; in English it translates known Polish
        // phrases.
        Lang.Set("pl");
        Assert.Equal("EE02, bajt 3", Lang.Map("EE02, bajt 3"));
        Lang.Set("en");
        Assert.Equal("EE02, byte 3", Lang.Map("EE02, bajt 3"));
        Assert.Equal("Bit configuration (As-Built)", Lang.Map("Konfiguracja bitowa (As-Built)"));
    }
}
