using System.Text;
using CPEdit.Core;

namespace CPEdit.Core.Tests;

/// <summary>A synthetic main/external image pair: palettes with a theme menu, an RLE image, a font and a screen record.</summary>
public static class TestImages
{
    public const uint Global = 0x10000, Themes = 0x11000, Menu = 0x18000, Names = 0x18400, Table = 0x19000,
        Font = 0x1A000, Screen = 0x1C000, ScreenList = 0x1C100, Desc = 0x30000100, Header = 0x30000200;
    public const int W = 8, H = 4;
    /// <summary>Image pixels: palette indices 3..6 in rows.</summary>
    public static readonly byte[] Pixels = Enumerable.Range(0, W * H).Select(i => (byte)(3 + i / W)).ToArray();

    static void W32(byte[] d, uint baseAddr, uint addr, uint v)
    {
        int o = (int)(addr - baseAddr);
        d[o] = (byte)(v >> 24); d[o + 1] = (byte)(v >> 16); d[o + 2] = (byte)(v >> 8); d[o + 3] = (byte)v;
    }
    static void W16(byte[] d, uint baseAddr, uint addr, int v) { int o = (int)(addr - baseAddr); d[o] = (byte)(v >> 8); d[o + 1] = (byte)v; }
    static void Bytes(byte[] d, uint baseAddr, uint addr, byte[] v) => v.CopyTo(d, (int)(addr - baseAddr));

    /// <summary>256 colours in the flash word order; colour k of the first three are given, the rest derive from seed.</summary>
    static void Palette(byte[] m, uint at, uint c0, uint c1, uint c2, int seed)
    {
        for (int k = 0; k < 256; k++)
        {
            uint rgb = k switch { 0 => c0, 1 => c1, 2 => c2, _ => (uint)((k * 40 + seed) & 0xFF) << 16 | (uint)(k * 3 & 0xFF) << 8 | (uint)seed };
            W32(m, CPEdit.Core.Firmware.MainBase, at + (uint)(4 * k), CPEdit.Core.Palette.ToFlash(rgb));
        }
    }

    public static (FlashBlock Main, FlashBlock Ext) Build()
    {
        var m = new byte[CPEdit.Core.Firmware.MainSize];
        var e = new byte[CPEdit.Core.Firmware.ExtSize];
        Array.Fill(e, FlashBlock.FillByte);
        const uint mb = CPEdit.Core.Firmware.MainBase, eb = CPEdit.Core.Firmware.ExtBase;

        // Global palette (magenta, white, black …) and the theme menu: test palette + two options × day/night.
        Palette(m, Global, 0xFF00FF, 0xFFFFFF, 0x000000, 1);
        Palette(m, Themes, 0x000000, 0xFF0000, 0xFFFFFF, 2);
        for (int t = 1; t <= 4; t++) Palette(m, Themes + (uint)(0x400 * t), 0xFF00FF, 0x112233 * (uint)t, 0, 10 + t);
        for (int t = 0; t <= 4; t++) W32(m, mb, Table + (uint)(4 * t), Themes + (uint)(0x400 * t));

        // Menu record: a word pointing at "Colour themes", entries of 11 valid pointers every 72 bytes.
        Bytes(m, mb, Menu, Encoding.Latin1.GetBytes("Colour themes\0"));
        Bytes(m, mb, Names, Encoding.Latin1.GetBytes("Klasyczny\0Sport\0"));
        W32(m, mb, Menu + 0x40, Menu);
        for (int k = 0; k < 2; k++)
            for (int j = 0; j < 11; j++)
                W32(m, mb, Menu + 0x40 + 28 + (uint)(72 * k + 4 * j), Names + (uint)(10 * k));

        // Image: descriptor, header with a transparent flag, RLE data right after the header.
        W16(e, eb, Desc, W); W16(e, eb, Desc + 2, H); W16(e, eb, Desc + 4, W); W16(e, eb, Desc + 6, 0);
        W32(e, eb, Desc + 16, 0); W32(e, eb, Desc + 20, 0);
        W32(e, eb, Desc + 8, Header + 12); W32(e, eb, Desc + 12, Header);
        W32(e, eb, Header, 256); W32(e, eb, Header + 4, 0); W32(e, eb, Header + 8, 0);
        var rle = Rle.Encode(Pixels);
        Bytes(e, eb, Header + 12, [.. rle, 0, 0, 0, 0]);
        // Other data right after the image, so its slot ends there.
        Bytes(e, eb, Header + 0x20, [0x55, 0x55, 0x55, 0x55]);
        byte[] trailer = [0x7C, 0xC7, 0x55, 0xAA, 0xAA, 0x55, 0xC7, 0xF0];
        trailer.CopyTo(e, e.Length - 8);

        // Image table (16 entries) with two font pointers just before it; the status icon table of MainScreen.
        uint images = Font - 0x100;
        for (int i = 0; i < 16; i++) W32(m, mb, images + (uint)(4 * i), Desc);
        W32(m, mb, images - 12, Font); W32(m, mb, images - 8, Font);
        W32(m, mb, 0x76B50, Desc);

        // Font: 8 px high, glyphs 0x20..0x7E, each a 4×8 solid block advancing 5 px.
        m[Font - mb + 20] = 8; m[Font - mb + 22] = 1; m[Font - mb + 23] = 1; m[Font - mb + 28] = 7;
        uint range = Font + 32, glyphs = Font + 64, bits = Font + 64 + 8 * 95;
        W32(m, mb, Font + 24, range);
        W16(m, mb, range, 0x20); W16(m, mb, range + 2, 0x7E); W32(m, mb, range + 4, glyphs);
        for (int c = 0; c < 95; c++)
        {
            uint g = glyphs + (uint)(8 * c);
            m[g - mb] = 4; m[g - mb + 1] = 5; m[g - mb + 2] = 1;
            W32(m, mb, g + 4, bits);
        }
        for (int r = 0; r < 8; r++) m[bits - mb + (uint)r] = 0xF0;

        // Screen record: flag, colour 1, image #0 at (10,20), text "AB" at (100,50).
        byte[] body = [0x20, 0x04, 0x01, 0x07, 0, 10, 0, 20, 0, 0, 0x00, 0, 100, 0, 50, 2, (byte)'A', (byte)'B'];
        W16(m, mb, Screen, body.Length);
        Bytes(m, mb, Screen + 8, body);
        W32(m, mb, ScreenList, Screen);
        return (new FlashBlock("main", mb, m), new FlashBlock("ext", eb, e));
    }

    public static Firmware Load() { var (m, e) = Build(); return new Firmware(m, e); }

    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "cpedit-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }
}
