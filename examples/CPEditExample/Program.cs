// Short example of CPEdit.Core: loads a main and an external flash image (VBF or raw dump), lists
// the colour themes, images and screens found, exports the images, renders every screen to PNG and,
// given a changed main image, builds a delta VBF.
using CPEdit.Core;
using IpcFlash.Core;

if (args.Length < 3)
{
    Console.Error.WriteLine(Lang.L("użycie: CPEditExample MAIN EXT KATALOG [ZMIENIONY-MAIN]", "usage: CPEditExample MAIN EXT OUT-DIR [CHANGED-MAIN]"));
    return 1;
}
var fw = Firmware.Load(args[0], args[1]);
string outDir = args[2];

Console.WriteLine(Lang.L("Motywy kolorów:", "Colour themes:"));
foreach (var t in fw.Themes) Console.WriteLine($"  {t.Label} @0x{t.Source:X5} ({t.Note})");
var global = Palette.FindGlobal(fw.Main).FirstOrDefault() ?? fw.Palettes.First();

Console.WriteLine(Lang.L($"Obrazy: {fw.Images.Count}", $"Images: {fw.Images.Count}"));
foreach (var img in fw.Images) Console.WriteLine($"  {img}, RLE {img.RleLength} B");
int exported = ImageIO.ExportAll(fw, global, Path.Combine(outDir, "images"));
Console.WriteLine(Lang.L($"Wyeksportowano {exported} obrazów do {Path.Combine(outDir, "images")}", $"Exported {exported} images to {Path.Combine(outDir, "images")}"));

var cat = ScreenCatalog.Build(fw);
Console.WriteLine(Lang.L($"Ekrany: {cat.Screens.Count}", $"Screens: {cat.Screens.Count}"));
Directory.CreateDirectory(Path.Combine(outDir, "screens"));
foreach (var s in cat.Screens)
{
    var png = Path.Combine(outDir, "screens", $"{s.Address:X8}.png");
    ImageIO.SavePng(png, cat.Render(s, global).Img);
    Console.WriteLine($"  0x{s.Address:X8} {s.Title} -> {png}");
}

if (args.Length > 3)
{
    var delta = DeltaVbf.Build(fw.Main, Firmware.LoadBlock(args[3]));
    var vbf = Path.Combine(outDir, "delta.vbf");
    File.WriteAllBytes(vbf, delta.Vbf);
    Console.WriteLine(Lang.L($"Delta: zmienione bajty {delta.ChangedBytes}, regiony {string.Join(", ", delta.Regions)} -> {vbf}",
                             $"Delta: changed bytes {delta.ChangedBytes}, regions {string.Join(", ", delta.Regions)} -> {vbf}"));
}
return 0;
