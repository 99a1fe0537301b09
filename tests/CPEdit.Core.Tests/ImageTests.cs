/*
 * Tests the image pipeline on the synthetic firmware. Covers RLE coding, quantizing RGBA to
 * palette indices, and ImageEditor planning in place, appending and reverting. Also covers PNG
 * export and folder re-import, and rendering screens with the emWin-style font. Each test loads a
 * fresh image pair from TestImages, so edits in one test do not reach another.
 */
using CPEdit.Core;

namespace CPEdit.Core.Tests;

public class ImageTests
{
    /// <summary>
    /// Themes[0] is the option 0 day palette at Themes + 0x400, not the palette at
    /// TestImages.Global.
    /// </summary>
    static Palette Global(Firmware fw) => fw.Themes[0].Palette;

    /// <summary>
    /// With the last argument false, index 0 keeps its colour; passing true makes it fully
    /// transparent, as checked further down.
    /// </summary>
    static byte[] Rgba(Palette pal, byte[] idx) => Quantizer.ToRgba(idx, pal, false);

    [Fact]
    public void Rle_RoundTripsAndRejectsBrokenStreams()
    {
        byte[] px = [1, 1, 1, 1, 2, 3, 4, 4, 4, 4, 4, 5];
        var rle = Rle.Encode(px);
        Assert.Equal(px, Rle.Decode(rle, px.Length, out int used));
        Assert.Equal(rle.Length, used);
        // A truncated stream and these two malformed ones all decode to null rather than a partial
        // result.
        Assert.Null(Rle.Decode(rle[..^1], px.Length, out _));
        Assert.Null(Rle.Decode([0, 0, 1, 1], 1, out _));
        Assert.Null(Rle.Decode([5, 1], 3, out _));
    }

    [Fact]
    public void Quantizer_MapsExactColoursAndNearestAndTransparency()
    {
        var pal = new Palette(0, [0xFF00FF, 0xFF0000, 0x00FF00, 0x0000FF], "t");
        // Four pixels: exact red maps to 1, 0x00F000 is nearest to green so it maps to 2
        // approximated, alpha 0 maps to 0, and exact magenta is palette colour 0. The last two
        // make TransparentPixels 2.
        byte[] rgba = [0xFF, 0, 0, 255, 0, 0xF0, 0, 255, 1, 2, 3, 0, 0xFF, 0, 0xFF, 255];
        var q = Quantizer.Quantize(rgba, pal, transparent: true, hint: null);
        Assert.Equal(new byte[] { 1, 2, 0, 0 }, q.Indices);
        Assert.Equal(1, q.ApproximatedPixels);
        Assert.Equal(2, q.TransparentPixels);
        Assert.Equal(0, Quantizer.ToRgba([0], pal, true)[3]);
    }

    [Fact]
    public void Editor_ReplacesInPlaceOrAppendsAndReverts()
    {
        var fw = TestImages.Load();
        var ed = new ImageEditor(fw);
        var img = Assert.Single(fw.Images);
        var pal = Global(fw);
        // Re-planning the original pixels through their own palette changes nothing.
        Assert.Equal(Placement.Unchanged, ed.Plan(img, 8, 4, Rgba(pal, TestImages.Pixels), pal).Placement);

        // A flat image compresses to less than the slot: rewritten in place.
        var flat = Enumerable.Repeat((byte)9, 32).ToArray();
        var p = ed.Apply(ed.Plan(img, 8, 4, Rgba(pal, flat), pal));
        Assert.Equal(Placement.InPlace, p.Placement);
        Assert.Equal(flat, img.Pixels());
        Assert.False(img.IsRelocated);

        // Noise does not fit: appended in the free space, the descriptor repointed.
        var noise = Enumerable.Range(0, 32).Select(i => (byte)(i * 37 % 200 + 3)).ToArray();
        var free = fw.Ext.FreeStart;
        // PlanIndices takes palette indices directly. The noise values 3..202 compress too poorly
        // to fit the old slot.
        p = ed.Apply(ed.PlanIndices(img, 8, 4, noise));
        Assert.Equal(Placement.Append, p.Placement);
        // The header now sits at what was the start of free space before the append.
        Assert.Equal(free, img.Header);
        Assert.Equal(noise, img.Pixels());
        Assert.True(img.IsModified);

        ed.Revert(img);
        Assert.Equal(TestImages.Pixels, img.Pixels());
        // Revert puts every byte back, so the ext block has no changes left.
        Assert.False(fw.Ext.IsDirty);

        // 4 × 8 is still 32 pixels, so the same noise fits the new size.
        ed.Apply(ed.PlanIndices(img, 4, 8, noise));
        Assert.Equal((4, 8), (img.Width, img.Height));
        ed.RevertAll();
        Assert.False(fw.Ext.IsDirty);
        Assert.Equal(8, img.Width);
        Assert.Equal(Placement.Impossible, ed.PlanIndices(img, 401, 1, new byte[401]).Placement);
    }

    [Fact]
    public void ImageIO_ExportsRendersAndPlansAFolderBack()
    {
        var fw = TestImages.Load();
        var pal = Global(fw);
        var dir = TestImages.TempDir();
        Assert.Equal(1, ImageIO.ExportAll(fw, pal, dir));
        // The file name is the descriptor address followed by width × height.
        var png = Path.Combine(dir, "30000100_8x4.png");
        Assert.Equal(ImageIO.Render(fw, fw.Images[0], pal), ImageIO.Load(png), new RgbaComparer());
        // 0x3000020C is the RLE data address TestImages writes (Header + 12), and 0x30000200 is
        // the header.
        Assert.Contains("30000100,8,4,3000020C,30000200,8,", File.ReadAllText(Path.Combine(dir, "index.csv")));
        // A copy named after a descriptor address that is not in the firmware; planning the folder
        // reports an error for it.
        File.Copy(png, Path.Combine(dir, "30999999_8x4.png"));
        var items = ImageIO.PlanFolder(new ImageEditor(fw), pal, dir);
        Assert.Equal(Placement.Unchanged, items[0].Plan!.Placement);
        Assert.NotNull(items[1].Error);
    }

    sealed class RgbaComparer : IEqualityComparer<RgbaImage>
    {
        public bool Equals(RgbaImage? a, RgbaImage? b) => a!.Width == b!.Width && a.Height == b.Height && a.Rgba.SequenceEqual(b.Rgba);
        /// <summary>
        /// Only the width is hashed, which keeps equal images hashing alike.
        /// </summary>
        public int GetHashCode(RgbaImage o) => o.Width;
    }

    [Fact]
    public void Screens_CatalogRendersImagesAndTextsWithTheFont()
    {
        var fw = TestImages.Load();
        var font = EmWinFont.TryRead(fw.Main, TestImages.Font)!;
        // Each glyph advances 5 px, so two characters measure 10.
        Assert.Equal(10, font.Width("AB"u8));
        // Every glyph row is 0xF0, so columns 0..3 are set and column 4 is clear.
        Assert.True(font.Pixel('A', 3, 7));
        Assert.False(font.Pixel('A', 4, 0));
        // The palette-pointer table is not read as a font.
        Assert.Null(EmWinFont.TryRead(fw.Main, TestImages.Table));

        var cat = ScreenCatalog.Build(fw);
        var screen = Assert.Single(cat.Screens);
        Assert.Equal("AB", screen.Title);
        Assert.Equal(TestImages.Desc, cat.Descriptor(0));
        Assert.Same(screen, Assert.Single(cat.UsageByDescriptor[TestImages.Desc]));
        var pal = Global(fw);
        var (img, els) = cat.Render(screen, pal);
        // Image row 0 is palette index 3 at (10,20); text colour 1 from x 100.
        int At(int x, int y) => (img.Rgba[4 * (y * 400 + x)] << 16) | (img.Rgba[4 * (y * 400 + x) + 1] << 8) | img.Rgba[4 * (y * 400 + x) + 2];
        Assert.Equal((int)pal.Colors[3], At(10, 20));
        Assert.Equal((int)pal.Colors[1], At(100, 50));
        // x 104 is just past A's four set columns, where colour 2 shows instead of the text
        // colour.
        Assert.Equal((int)pal.Colors[2], At(104, 50));
        Assert.Equal([ScreenOpKind.Image, ScreenOpKind.Text], els.Select(e => e.Kind));
        Assert.Contains("tekst (100,50) \"AB\"", cat.DescribePreFl(screen));
    }

    [Fact]
    public void MainScreen_DrawsStatusIconAndTexts()
    {
        var fw = TestImages.Load();
        var cat = ScreenCatalog.Build(fw);
        var (_, els) = cat.Render([], Global(fw), cv => MainScreen.Draw(cat, new MainScreenOptions { StatusIcons = [0], Gear = 1 }, cv));
        var icon = els.Single(e => e.Label.StartsWith("ikona statusu 0"));
        // The icon is the 8 × 4 test image at (117, 203).
        Assert.Equal((117, 203, 8, 4), (icon.X, icon.Y, icon.W, icon.H));
        Assert.Contains(els, e => e.Label.StartsWith("zegar") && e.W == 25);
        // The trip text is right-aligned so that its right edge ends at x 366.
        Assert.Contains(els, e => e.Label.StartsWith("trip") && e.X + e.W == 366);
    }
}
