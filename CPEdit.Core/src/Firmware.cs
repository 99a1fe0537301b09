using System.IO;

namespace CPEdit.Core;

/// <summary>Główny flash + flash zewnętrzny z obrazami; wykrywanie motywów kolorów.</summary>
public sealed class Firmware
{
    public const uint MainBase = 0x5000;
    public const uint ExtBase = 0x30000000;
    public const int MainSize = 0xFB000;
    /// <summary>
    /// 0x5000+0xFB000 ends at 0xFFFFF; 0x200000 is 2 MB.
    /// </summary>
    public const int ExtSize = 0x200000;
    public const int ScreenW = 400;
    public const int ScreenH = 240;

    /// <summary>Czytnik głównego flasha.</summary>
    public FlashBlock Main { get; }
    /// <summary>Czytnik flasha zewnętrznego.</summary>
    public FlashBlock Ext { get; }
    /// <summary>Motywy kolorów z głównego flasha.</summary>
    public List<ThemeChoice> Themes { get; }
    /// <summary>
    /// Builds a new list on every access.
    /// </summary>
    public List<Palette> Palettes => Themes.Select(t => t.Palette).ToList();

    /// <summary>Obrazy/bitmapy z flasha zewnętrznego.</summary>
    public List<ImageEntry> Images { get; } = new();

    public Firmware(FlashBlock main, FlashBlock ext)
    {
        Main = main;
        Ext = ext;
        Themes = ColourThemes.Detect(main);
        // Needs Main and Ext already assigned.
        ScanImages();
    }

    /// <summary>Wczytuje dwa pliki (surowe obrazy lub VBF) i rozpoznaje, który to flash główny, a który zewnętrzny.</summary>
    public static Firmware Load(string pathA, string pathB)
    {
        // If both files map to the same area, the other lookup fails; they are matched by base,
        // not by argument order.
        FlashBlock[] blocks = [LoadBlock(pathA), LoadBlock(pathB)];
        var main = blocks.FirstOrDefault(b => b.Base == MainBase)
            ?? throw new InvalidDataException("Brak głównego flasha (0x5000–0xFFFFF) wśród wybranych plików.");
        var ext = blocks.FirstOrDefault(b => b.Base == ExtBase)
            ?? throw new InvalidDataException("Brak flasha zewnętrznego (0x30000000, 2 MB) wśród wybranych plików.");
        return new Firmware(main, ext);
    }

    /// <summary>Wczytuje jeden obraz: VBF (złożony do pełnego obszaru) albo surowy zrzut o rozmiarze flasha.</summary>
    public static FlashBlock LoadBlock(string path)
    {
        var data = File.ReadAllBytes(path);
        if (VbfFile.IsVbf(data))
        {
            var vbf = VbfFile.Parse(data, path);
            if (vbf.Blocks.Count == 0)
                throw new InvalidDataException(Path.GetFileName(path) + ": VBF bez bloków danych.");
            // The lowest block address decides the area: anything below ExtBase is main flash.
            var (baseAddr, size, name) = vbf.Blocks.Min(b => b.Address) < ExtBase
                ? (MainBase, MainSize, "main")
                : (ExtBase, ExtSize, "ext");
            var image = vbf.BuildImage(baseAddr, size) ?? throw new InvalidDataException(
                $"{Path.GetFileName(path)}: bloki VBF ({string.Join(", ", vbf.Blocks.Select(b => $"0x{b.Address:X8}+0x{b.Data.Length:X}"))}) "
                + $"nie pokrywają całego obszaru 0x{baseAddr:X8}+0x{size:X} – potrzebny pełny obraz.");
            return new FlashBlock(name, baseAddr, image, path) { Vbf = vbf };
        }
        // A raw dump is recognised only by its exact size.
        return data.Length switch
        {
            MainSize => new FlashBlock("main", MainBase, data, path),
            ExtSize => new FlashBlock("ext", ExtBase, data, path),
            _ => throw new InvalidDataException($"{Path.GetFileName(path)}: {data.Length} B – ani główny flash ({MainSize} B), ani zewnętrzny ({ExtSize} B), ani VBF."),
        };
    }

    /// <summary>Zapisuje obraz jako VBF z jednym blokiem, po weryfikacji złożonego pliku.</summary>
    public static VbfSaveResult SaveVbf(FlashBlock b, string path)
    {
        // Images not loaded from a VBF get a generic header.
        var header = b.Vbf?.HeaderText ?? VbfFile.DefaultHeader("UNKNOWN", b.Base == MainBase ? "EXE" : "DATA");
        var erase = b.Vbf is { Erase: { Count: > 0 } er } ? er : []; // regiony erase z oryginału; bez nich jeden region = cały obraz
        if (erase.Count == 0) erase = [new VbfRegion(b.Base, (uint)b.Data.Length)];
        var vbf = VbfFile.Build(header, [(b.Base, (byte[])b.Data.Clone())], erase); // jeden blok = cały obraz
        var p = VbfFile.Parse(vbf); // weryfikacja zanim cokolwiek opuści program
        // One block spanning the whole image always gives a complete image, so the result is
        // non-null.
        if (!p.AllCrcOk || !p.FileChecksumOk || !p.BuildImage(b.Base, b.Data.Length)!.AsSpan().SequenceEqual(b.Data))
            throw new InvalidDataException("Weryfikacja budowanego VBF nie powiodła się – nic nie zapisano.");
        File.WriteAllBytes(path, vbf);
        return new VbfSaveResult(path, 1, b.Data.Length);
    }

    private void ScanImages()
    {
        var ext = Ext.Data;
        // Candidate headers are 4-byte aligned and need 24 readable bytes.
        for (int off = 0; off + 24 <= ext.Length; off += 4)
        {
            // Width, height and the following fields are big-endian 16-bit. The third must equal
            // the width and the fourth must be zero.
            int w = (ext[off] << 8) | ext[off + 1];
            int h = (ext[off + 2] << 8) | ext[off + 3];
            int lastX = (ext[off + 4] << 8) | ext[off + 5];
            bool z1 = (ext[off + 6] << 8 | ext[off + 7]) == 0;
            if (!z1 || w == 0 || h == 0 || w > Firmware.ScreenW || h > Firmware.ScreenH || lastX != w) continue;
            var addr = ExtBase + (uint)off;
            uint pix = Ext.U32(addr + 8), hdr = Ext.U32(addr + 12);
            if (!Ext.Contains(hdr, 12) || pix != hdr + 12) continue; // dane pikseli zaraz za 12-bajtowym nagłówkiem
            var img = new ImageEntry(Ext, addr);
            if (img.Valid) Images.Add(img);
        }
        // RefsFromMain is how often the image's Desc occurs among Main's words in the external
        // range, or 0.
        var hist = Main.WordHistogram(ExtBase, ExtBase + (uint)Ext.Data.Length);
        foreach (var img in Images)
            img.RefsFromMain = hist.TryGetValue(img.Desc, out var n) ? n : 0;
    }

    /// <summary>Zwraca wskazany obraz/bitmapę albo null.</summary>
    public ImageEntry? FindImage(uint desc) => Images.FirstOrDefault(i => i.Desc == desc);

    /// <summary>Paleta obrazu: lokalna, jeśli istnieje, inaczej globalny motyw.</summary>
    public Palette PaletteFor(ImageEntry img, Palette global) => img.LocalPalette(Ext) ?? global;
    /// <summary>Wynik zapisu pliku VBF: ścieżka, liczba bloków i rozmiar obrazu.</summary>
    public sealed record VbfSaveResult(string Path, int Blocks, long Bytes);
}
