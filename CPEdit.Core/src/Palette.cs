namespace CPEdit.Core;

/// <summary>Paleta firmware – kolor COLORREF (RGB) w słowie LE = RGB w bajtach pamięci.</summary>
public sealed class Palette
{
  public Palette(uint address, uint[] colors, string label)
  {
    Address = address;
    Colors = colors;
    Label = label;
  }

  public uint Address { get; }          // adres w firmware
  public uint[] Colors { get; }         // RGB 0xRRGGBB
  public string Label { get; }

  public int Count => Colors.Length;

  public static byte R(uint c) => (byte)(c >> 16);
  public static byte G(uint c) => (byte)(c >> 8);
  public static byte B(uint c) => (byte)c;

  /// <summary>Słowo 32-bit LE z pamięci → RGB (firmware używa formatu BGR).</summary>
  public static uint FromFlash(uint w) => ((w & 0xFF) << 16) | (w & 0xFF00) | ((w >> 16) & 0xFF);
  /// <summary>
  /// For example, flash word 0x00CC8844 reads as RGB 0x4488CC, and ToFlash(0x4488CC) gives
  /// 0x00CC8844 back. The top byte is dropped either way.
  /// </summary>
  public static uint ToFlash(uint rgb) => FromFlash(rgb);  // zamiana składowych jest symetryczna

  public static Palette Read(FlashBlock b, uint addr, int count, string label)
  {
    var c = new uint[count];
    for (var i = 0; i < count; i++)
      c[i] = FromFlash(b.U32(addr + (uint)(4 * i)));
    return new Palette(addr, c, label);
  }

  /// <summary>
  /// Szuka kandydatów na globalną paletę 256×32-bit: rozpoznaje charakterystyczne pierwsze
  /// trzy wpisy oraz zerowy najmłodszy bajt każdego z 256 wpisów.
  /// </summary>
  public static List<Palette> FindGlobal(FlashBlock main)
  {
    var result = new List<Palette>();
    var d = main.Data;
    // The step of 4 keeps candidates word-aligned to the block start. The bound ensures all 256
    // entries fit within the data.
    for (var i = 0; i + 256 * 4 <= d.Length; i += 4)
    {
      // This fixed 12-byte test runs first and rejects most offsets before the 256-entry check.
      if (d[i] != 0x00 || d[i + 1] != 0xFF || d[i + 2] != 0x00 || d[i + 3] != 0xFF ||
          d[i + 4] != 0x00 || d[i + 5] != 0xFF || d[i + 6] != 0xFF || d[i + 7] != 0xFF ||
          d[i + 8] != 0x00 || d[i + 9] != 0x00 || d[i + 10] != 0x00 || d[i + 11] != 0x00)
        continue;
      var zeros = true;
      for (var k = 0; k < 256 && zeros; k++) zeros = d[i + 4 * k] == 0x00;
      if (!zeros) continue;
      var addr = main.Base + (uint)i;
      var p = Read(main, addr, 256, $"0x{addr:X5}");
      // paleta może występować w firmware kilkukrotnie –
      // duplikaty oznaczamy adresem, żeby dało się wybrać właściwy egzemplarz.
      if (result.Any(r => r.Colors.AsSpan().SequenceEqual(p.Colors)))
        p = new Palette(addr, p.Colors, $"0x{addr:X5} (kopia)");
      result.Add(p);
    }
    return result;
  }
}
