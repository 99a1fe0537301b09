/*
 * Turns a parsed VBF file into the pieces used for flashing: data blocks as address-plus-bytes
 * regions, erase ranges, a combined checksum flag and the call address. Load parses the file and
 * builds the image in one step.
 */
using CPEdit.Core;

namespace IpcFlash.Core;

public sealed record FlashRegion(uint Addr, byte[] Data)
{
    /// <summary>
    /// End is exclusive: it is the first address past the data.
    /// </summary>
    public uint End => Addr + (uint)Data.Length;
}

public readonly record struct EraseRegion(uint Start, uint Length)
{
    public uint End => Start + Length;
    public override string ToString() => $"0x{Start:X8}+0x{Length:X}";
}

// obraz VBF przygotowany do wgrywania
public sealed class VbfImage
{
    public string PartNumber { get; }
    public string PartType { get; }
    public IReadOnlyList<FlashRegion> Regions { get; }
    public IReadOnlyList<EraseRegion> Erase { get; }
    public bool CrcOk { get; }
    // adres skoku z pola call: pliku VBF (0, gdy brak)
    public uint Call { get; }

    private VbfImage(VbfFile v)
    {
        PartNumber = v.PartNumber;
        PartType = v.PartType;
        // True only when both the block CRCs and the file checksum are reported correct.
        CrcOk = v.AllCrcOk && v.FileChecksumOk;
        Regions = v.Blocks.Select(b => new FlashRegion(b.Address, b.Data)).ToList();
        Erase = v.Erase.Select(e => new EraseRegion(e.Start, e.Length)).ToList();
        // Only a value starting with 0x is parsed as hex; any other value, or no call field, gives
        // 0.
        Call = v.Fields.TryGetValue("call", out var c) && c.Trim().StartsWith("0x", StringComparison.OrdinalIgnoreCase)
            ? Convert.ToUInt32(c.Trim(), 16) : 0;
    }

    public static VbfImage Load(string path) => new(VbfFile.Load(path));
    public uint TotalBytes => (uint)Regions.Sum(r => r.Data.Length);
}
