/*
 * Converts between image files and packed RGBA buffers using SkiaSharp, and moves a firmware's
 * whole image table to and from a folder. ExportAll renders each entry through its palette, saves
 * it as a PNG named after its descriptor, and adds a row to index.csv. PlanFolder reverses this:
 * it reads the descriptor back from each file name, finds the matching entry, and asks the editor
 * for a replace plan. A file with no matching entry, or one that fails to load or plan, becomes an
 * item carrying an error instead of stopping the run.
 */
using System.Text.RegularExpressions;
using SkiaSharp;

namespace CPEdit.Core;

/// <summary>Wczytywanie/zapis obrazów (PNG/BMP) oraz eksport/import całych tabel.</summary>
public static partial class ImageIO
{
  public static RgbaImage Load(string path)
  {
    using var codec = SKCodec.Create(path)
      ?? throw new InvalidDataException("Nieobsługiwany format: " + Path.GetFileName(path));
    // Decoding is forced to unpremultiplied RGBA8888, so the bytes match RgbaImage's layout
    // whatever the source format.
    var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888,
      SKAlphaType.Unpremul);
    using var bmp = SKBitmap.Decode(codec, info)
      ?? throw new InvalidDataException("Nie można zdekodować " + Path.GetFileName(path));
    var rgba = new byte[info.Width * info.Height * 4];
    var src = bmp.GetPixelSpan();
    // Bitmap rows may be padded (RowBytes can exceed Width*4), so pixels are copied row by row
    // into a tightly packed array. For example, a 174-pixel-wide image copies 696 bytes per row.
    for (var y = 0; y < info.Height; y++)
      src.Slice(y * bmp.RowBytes, info.Width * 4).CopyTo(rgba.AsSpan(y * info.Width * 4));
    return new RgbaImage(info.Width, info.Height, rgba);
  }

  public static void SavePng(string path, RgbaImage img)
  {
    using var bmp = new SKBitmap(new SKImageInfo(img.Width, img.Height, SKColorType.Rgba8888,
      SKAlphaType.Unpremul));
    var pixels = bmp.GetPixels();
    // This is the reverse of Load: packed rows are written into the bitmap at its RowBytes stride.
    for (var y = 0; y < img.Height; y++)
      System.Runtime.InteropServices.Marshal.Copy(img.Rgba, y * img.Width * 4, pixels + y * bmp.RowBytes,
        img.Width * 4);
    using var data = bmp.Encode(SKEncodedImageFormat.Png, 100);
    using var fs = File.Create(path);
    data.SaveTo(fs);
  }

  public static RgbaImage Render(Firmware fw, ImageEntry img, Palette global)
  {
    var pal = fw.PaletteFor(img, global);
    return new RgbaImage(img.Width, img.Height,
      Quantizer.ToRgba(img.Pixels(), pal, img.Transparent));
  }

  /// <summary>
  /// Descriptor 0x8D31A3E0 at 174x49 gives "8D31A3E0_174x49.png", which DescriptorFromFileName
  /// parses back.
  /// </summary>
  public static string FileName(ImageEntry i) => $"{i.Desc:X8}_{i.Width}x{i.Height}.png";

  public static int ExportAll(Firmware fw, Palette global, string dir)
  {
    Directory.CreateDirectory(dir);
    var csv = new System.Text.StringBuilder("descriptor,width,height,data,header,rle_bytes,capacity," +
      "colours,transparent,local_palette,refs_main\n");
    foreach (var i in fw.Images)
    {
      SavePng(Path.Combine(dir, FileName(i)), Render(fw, i, global));
      // Addresses are written as 8 hex digits without a 0x prefix, and the transparent flag is
      // written as 1 or 0.
      csv.Append($"{i.Desc:X8},{i.Width},{i.Height},{i.Data:X8},{i.Header:X8}," +
        $"{i.RleLength},{i.Capacity},{i.ColourCount},{(i.Transparent ? 1 : 0)}," +
        $"{i.LocalPalettePtr:X8},{i.RefsFromMain}\n");
    }
    File.WriteAllText(Path.Combine(dir, "index.csv"), csv.ToString());
    return fw.Images.Count;
  }

  /// <summary>
  /// Only an optional 0x and exactly 8 leading hex digits matter; the rest of the name, such as the
  /// dimensions, is ignored.
  /// </summary>
  [GeneratedRegex("^(?:0x)?([0-9A-Fa-f]{8})")]
  private static partial Regex DescRegex();

  /// <summary>
  /// Deskryptor wbudowany w nazwie pliku eksportu (<c>8D31A3E0_174x49.png</c>) – dzięki temu
  /// import nie zgaduje miana z wymiaru, gdy w tabeli występuje kilka obrazów o tym samym
  /// rozmiarze (np. ekran z budzikiem i bez – oba 174x49 lub 96x49).
  /// </summary>
  public static uint? DescriptorFromFileName(string path)
  {
    var m = DescRegex().Match(Path.GetFileNameWithoutExtension(path));
    // "0x8D31A3E0_x" yields 0x8D31A3E0, while a name with fewer than 8 leading hex digits yields
    // null.
    return m.Success ? Convert.ToUInt32(m.Groups[1].Value, 16) : null;
  }

  public sealed record ImportItem(string File, ImageEntry? Image, ReplacePlan? Plan, string? Error);

  /// <summary>
  /// Planuje import katalogu PNG/BMP. Nazwa pliku wzorca <c>8D31A3E0_174x49.png</c> daje
  /// adres deskryptora; plik bez pasującego obrazu trafia do wyniku z błędem.
  /// </summary>
  public static List<ImportItem> PlanFolder(ImageEditor ed, Palette global, string dir)
  {
    var result = new List<ImportItem>();
    // The extension check is case-insensitive, and sorting makes the order of the result
    // deterministic.
    foreach (var file in Directory.EnumerateFiles(dir)
      .Where(f => f.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
        || f.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase)).Order())
    {
      var desc = DescriptorFromFileName(file);
      var img = desc is { } d ? ed.Fw.FindImage(d) : null;
      if (img is null)
      {
        result.Add(new ImportItem(file, null, null,
          "brak obrazu o takim adresie deskryptora"));
        continue;
      }
      try
      {
        var src = Load(file);
        // The plan uses the loaded file's own dimensions. Any exception from Load or Plan is
        // stored as that item's error.
        result.Add(new ImportItem(file, img, ed.Plan(img, src.Width, src.Height, src.Rgba, global), null));
      }
      catch (Exception e) { result.Add(new ImportItem(file, img, null, e.Message)); }
    }
    return result;
  }
}
