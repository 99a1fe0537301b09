/*
 * Tests the firmware model against the synthetic image pair from TestImages: theme and palette
 * detection, loading a VBF and a raw dump together, and the flash block's trailer, free space and
 * write guards. Also covers sector cover and merge arithmetic.
 */
using CPEdit.Core;

namespace CPEdit.Core.Tests;

public class FirmwareTests
{
    [Fact]
    public void Detect_FindsThemesWithMenuNamesAndPalettes()
    {
        var fw = TestImages.Load();
        Assert.Equal(["Klasyczny", "Sport"], ColourThemes.MenuOptionNames(fw.Main));
        var t = fw.Themes;
        // Themes come ordered by menu option with day before night; TestImages writes these four
        // palettes at Themes + 0x400 to Themes + 0x1000.
        Assert.Equal([(0, false), (0, true), (1, false), (1, true)], t.Take(4).Select(x => (x.Option, x.Night)));
        Assert.Equal("Sport", t[2].Name);
        Assert.Equal(TestImages.Themes + 0x400, t[0].Source);
        Assert.Contains(t, x => x.Note == "paleta testowa");
        Assert.Contains(t, x => x.Source == TestImages.Global && x.Note == "przed wyborem motywu");
        // The last colour of every theme comes from the start palette.
        Assert.All(t, x => Assert.Equal(fw.Themes.Single(s => s.Source == TestImages.Global).Palette.Colors[255], x.Palette.Colors[255]));
        // Exactly one start palette is found, at the address TestImages wrote it.
        Assert.Equal(TestImages.Global, Assert.Single(Palette.FindGlobal(fw.Main)).Address);
    }

    [Fact]
    public void Load_MatchesVbfAndRawDumpByArea_AndSaveVbfRoundTrips()
    {
        var (main, ext) = TestImages.Build();
        var dir = TestImages.TempDir();
        string extPath = Path.Combine(dir, "ext.bin"), mainPath = Path.Combine(dir, "main.vbf");
        ext.Save(extPath);
        Assert.Equal(new Firmware.VbfSaveResult(mainPath, 1, Firmware.MainSize), Firmware.SaveVbf(main, mainPath));
        // The raw ext dump is passed first and the VBF second; the asserts below check that each
        // still lands in its own area.
        var fw = Firmware.Load(extPath, mainPath);
        Assert.Equal("VBF", fw.Main.SourceKind);
        Assert.Equal(main.Data, fw.Main.Data);
        Assert.Equal(ext.Data, fw.Ext.Data);
        Assert.Equal([new VbfRegion(Firmware.MainBase, Firmware.MainSize)], fw.Main.Vbf!.Erase);
        Assert.Single(fw.Images);
        // TestImages points all 16 image-table entries at the one descriptor and adds the
        // status-icon pointer at 0x76B50, so 17 references minus 1 gives 16.
        Assert.Equal(16, fw.Images[0].RefsFromMain - 1);
        File.WriteAllBytes(Path.Combine(dir, "short.bin"), new byte[100]);
        Assert.Throws<InvalidDataException>(() => Firmware.LoadBlock(Path.Combine(dir, "short.bin")));
        // The same ext file given for both areas is refused.
        Assert.Throws<InvalidDataException>(() => Firmware.Load(extPath, extPath));
    }

    [Fact]
    public void FlashBlock_TrailerFreeSpaceAndGuardedWrites()
    {
        var (_, ext) = TestImages.Build();
        Assert.True(ext.HasTrailer);
        // The trailer is the 8 bytes TestImages copies to the very end of the ext image.
        Assert.Equal(Firmware.ExtSize - 8, ext.TrailerOffset);
        Assert.Equal(0x301FFFE0u, ext.AllocLimit);
        // The last data ends at 0x30000224; free space starts 16 bytes later, on a paragraph.
        Assert.Equal(0x30000240u, ext.FreeStart);
        Assert.Equal(ext.AllocLimit - ext.FreeStart, ext.FreeBytes);
        // Three bytes at End - 2 run one byte past the block, so the write is refused and nothing
        // becomes dirty.
        Assert.Throws<ArgumentOutOfRangeException>(() => ext.Write(ext.End - 2, [1, 2, 3]));
        Assert.False(ext.IsDirty);
        ext.W16(0x30001000, 0x1234);
        Assert.Equal(0x1234, ext.U16(0x30001000));
        Assert.Equal(2, ext.ChangedBytes);
    }

    [Fact]
    public void FlashSectors_CoverAndMerge()
    {
        // 0x5800 plus 0x1000 spans 0x5800..0x67FF, which touches both 4 KiB sectors at 0x5000 and
        // 0x6000.
        Assert.Equal([new VbfRegion(0x5000, 0x1000), new VbfRegion(0x6000, 0x1000)], FlashSectors.Covering(0x5800, 0x1000));
        Assert.Equal(new VbfRegion(0x9000, 0x7000), FlashSectors.Containing(0xA000));
        Assert.Null(FlashSectors.Containing(0x4000));
        // The reversed list merges back into one contiguous region, 0x5000..0xFFFF.
        Assert.Equal([new VbfRegion(0x5000, 0xB000)], FlashSectors.Merge(Enumerable.Reverse(FlashSectors.Covering(0x5000, 0xB000))));
    }
}
