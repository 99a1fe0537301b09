/*
 * Tests VBF container building and parsing, including checksum and truncation checks. Also tests
 * DeltaVbf, which diffs an old main block against a VBF-backed new one and builds a sector-aligned
 * update, and text code patches applied to a flash block. MainVbf builds the new side by
 * round-tripping data through VbfFile, so it carries a parsed VBF.
 */
using CPEdit.Core;

namespace CPEdit.Core.Tests;

public class VbfTests
{
    /// <summary>
    /// Two adjacent blocks, 4 bytes at 0x5000 and 2 at 0x5004, plus one erase region.
    /// </summary>
    static byte[] Built() => VbfFile.Build(VbfFile.DefaultHeader("1234-TEST", "EXE"),
        [(0x5000u, new byte[] { 1, 2, 3, 4 }), (0x5004u, new byte[] { 5, 6 })], [new VbfRegion(0x5000, 0x1000)]);

    [Fact]
    public void Build_ParsesBackWithChecksumsErasePartAndImage()
    {
        var v = VbfFile.Parse(Built());
        Assert.Equal("1234-TEST", v.PartNumber);
        Assert.Equal("EXE", v.PartType);
        Assert.True(v.AllCrcOk);
        Assert.True(v.FileChecksumOk);
        Assert.Equal([new VbfRegion(0x5000, 0x1000)], v.Erase);
        Assert.Contains("// Blocks:   2", v.HeaderText);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, v.BuildImage(0x5000, 6));
        // Asking for 8 bytes exceeds the 6 the blocks cover, and a window starting at 0x5002 also
        // gives null.
        Assert.Null(v.BuildImage(0x5000, 8));
        Assert.Null(v.BuildImage(0x5002, 4));
    }

    [Fact]
    public void Parse_FlagsBadBlockCrcFileChecksumAndTruncation()
    {
        var raw = Built();
        raw[^3] ^= 1;   // last data byte: its block CRC and the file checksum no longer match
        var v = VbfFile.Parse(raw);
        Assert.False(v.Blocks[1].CrcOk);
        Assert.True(v.Blocks[0].CrcOk);
        Assert.False(v.FileChecksumOk);
        // Dropping the final byte, or a header with no data, makes the file unreadable rather than
        // just flagged.
        Assert.Throws<InvalidDataException>(() => VbfFile.Parse(Built()[..^1]));
        Assert.Throws<InvalidDataException>(() => VbfFile.Parse("header { }"u8.ToArray()));
    }

    static FlashBlock MainVbf(byte[] data)
    {
        // One block holding the whole image at MainBase, with no erase regions.
        var vbf = VbfFile.Parse(VbfFile.Build(VbfFile.DefaultHeader("NEW", "EXE"), [(Firmware.MainBase, data)], []));
        return new FlashBlock("main", Firmware.MainBase, data) { Vbf = vbf };
    }

    [Fact]
    public void Delta_DiffMergesShortGapsAndBuildRecreatesTheNewImage()
    {
        var old = new byte[Firmware.MainSize];
        var nw = (byte[])old.Clone();
        // Changes at offsets 10, 13 and 0x20000; the two unchanged bytes between 10 and 13 are
        // short enough to be merged, giving one 4-byte change.
        nw[10] = 1; nw[13] = 1; nw[0x20000] = 7;
        var oldB = new FlashBlock("main", Firmware.MainBase, old);
        var changes = DeltaVbf.Diff(oldB, MainVbf(nw));
        Assert.Equal([Firmware.MainBase + 10, Firmware.MainBase + 0x20000], changes.Select(c => c.Start));
        Assert.Equal(4, changes[0].New.Length);
        var r = DeltaVbf.Build(oldB, MainVbf(nw));
        // With MainBase 0x5000, offset 10 falls in sector 0x5000 and offset 0x20000 (address
        // 0x25000) falls in the 64 KiB sector at 0x20000.
        Assert.Equal([new VbfRegion(0x5000, 0x1000), new VbfRegion(0x20000, 0x10000)], r.Regions);
        // 4 bytes for offsets 10..13 plus 1 at 0x20000.
        Assert.Equal(5, r.ChangedBytes);
        var merged = DeltaVbf.Build(oldB, MainVbf(nw), maxBlocks: 1);
        // Limited to one block, the regions join into 0x5000..0x2FFFF.
        Assert.Equal([new VbfRegion(0x5000, 0x2B000)], merged.Regions);
        var patched = (byte[])old.Clone();
        // Writing the merged VBF's blocks over the old image must reproduce the new one exactly.
        foreach (var b in VbfFile.Parse(merged.Vbf).Blocks) b.Data.CopyTo(patched, (int)(b.Address - Firmware.MainBase));
        Assert.Equal(nw, patched);
    }

    [Fact]
    public void Delta_RefusesIdenticalImagesRawDumpsAndOtherAreas()
    {
        var data = new byte[Firmware.MainSize];
        var oldB = new FlashBlock("main", Firmware.MainBase, data);
        Assert.Throws<InvalidDataException>(() => DeltaVbf.Build(oldB, MainVbf((byte[])data.Clone())));
        var changed = (byte[])data.Clone(); changed[0] = 1;
        // A raw dump without a parsed VBF is refused as the new side, as is an ext block for
        // diffing.
        Assert.Throws<InvalidDataException>(() => DeltaVbf.Build(oldB, new FlashBlock("main", Firmware.MainBase, changed)));
        Assert.Throws<InvalidDataException>(() => DeltaVbf.Diff(oldB, new FlashBlock("ext", Firmware.ExtBase, new byte[16])));
    }

    [Fact]
    public void CodePatch_ParsesAppliesOnceAndRefusesMismatchOrOverlap()
    {
        var dir = TestImages.TempDir();
        var file = Path.Combine(dir, "fix.txt");
        // Lines are a comment, address: old -> new with an optional # note, and an address without
        // 0x.
        File.WriteAllLines(file, ["# ramp fix", "0x005010: 00 00 -> 2B DD  # jump", "5020: 00->01"]);
        var entries = CodePatch.Parse(file);
        // The line number is one-based, and the note is the text after #.
        Assert.Equal(("jump", "fix.txt", 2), (entries[0].Note, entries[0].Source, entries[0].Line));
        var b = new FlashBlock("main", Firmware.MainBase, new byte[0x100]);
        Assert.Equal(PatchState.Clean, CodePatch.StateOf(b, entries[0]));
        Assert.Equal((2, 0), CodePatch.Apply(b, entries));
        Assert.Equal(new byte[] { 0x2B, 0xDD }, b.Span(0x5010, 2).ToArray());
        // The counts go from (2, 0) to (0, 2) on the second run.
        Assert.Equal((0, 2), CodePatch.Apply(b, entries));
        var before = (byte[])b.Data.Clone();
        b.Data[0x11] = 0x77;
        before[0x11] = 0x77;
        // Byte 0x11 (address 0x5011) is now neither the old nor the new value, so Apply throws
        // before writing anything, including the other entry.
        Assert.Throws<InvalidDataException>(() => CodePatch.Apply(b, entries));
        Assert.Equal(before, b.Data);
        File.WriteAllLines(file, ["5010: 00 00 -> 01 01", "5011: 00 -> 02"]);
        // Overlapping entries (0x5011 twice) are refused, and so are old and new values of
        // different lengths.
        Assert.Throws<FormatException>(() => CodePatch.Parse(file));
        File.WriteAllLines(file, ["5010: 00 00 -> 01"]);
        Assert.Throws<FormatException>(() => CodePatch.Parse(file));
    }
}
