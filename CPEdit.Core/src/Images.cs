namespace CPEdit.Core;

/// <summary>
/// Image descriptor in the external file (24 bytes, big endian):
/// u16 width, u16 height, u16 stride, u16 0, u32 dataPtr, u32 headerPtr, u32 fmt, u32 flag.
/// Header (12 bytes): u32 nr of colours, u8 transparency flag, u24 0, u32 local palette address or 0.
/// </summary>
public sealed class ImageEntry
{
    public const int DescSize = 24, HeaderSize = 12;

    private readonly FlashBlock _ext;
    public uint Desc { get; }
    public uint OrigHeader { get; }
    public uint OrigSlotEnd { get; }
    public byte[] OrigDescBytes { get; }

    /// <summary>
    /// -1 means not decoded yet. Refresh resets it.
    /// </summary>
    private int _rleLen = -1;

    public ImageEntry(FlashBlock ext, uint desc)
    {
        _ext = ext; Desc = desc;
        // Captured from flash at construction. Revert returns to these values.
        OrigHeader = Header;
        OrigSlotEnd = SlotEnd;
        OrigDescBytes = ext.Span(desc, DescSize).ToArray();
    }

    /// <summary>
    /// Fields are read from flash on every access, so they follow descriptor writes immediately.
    /// </summary>
    public int Width => _ext.U16(Desc);
    public int Height => _ext.U16(Desc + 2);
    public int Stride => _ext.U16(Desc + 4);
    public uint Data => _ext.U32(Desc + 8);
    public uint Header => _ext.U32(Desc + 12);
    public uint Fmt => _ext.U32(Desc + 16);
    public uint Flag => _ext.U32(Desc + 20);

    // header
    public uint ColourCount => _ext.U32(Header);
    public bool Transparent => _ext.Span(Header + 4, 1)[0] != 0;
    public uint LocalPalettePtr => _ext.U32(Header + 8);
    public bool HasLocalPalette => LocalPalettePtr != 0;
    /// <summary>How many 32-bit words outside the external file point at the data of this image (the parent main.bin).</summary>
    public int RefsFromMain { get; set; }

    public int RleLength
    {
        get
        {
            if (_rleLen < 0)
            {
                // Decodes from the data pointer to the end of the block. A stream that fails to
                // decode gives length 0, making the entry invalid.
                byte[]? px = Rle.Decode(_ext.Span(Data, (int)(_ext.End - Data)), Width * Height, out int c);
                _rleLen = px == null ? 0 : c;
            }
            return _rleLen;
        }
    }
    public bool Valid => RleLength > 0;
    /// <summary>The data changed on the copy (even if no RLE, dimensions or descriptor changed).</summary>
    public bool Edited { get; set; }
    public void Refresh() => _rleLen = -1;

    /// <summary>
    /// Not cached: every call decodes again.
    /// </summary>
    public byte[] Pixels() => Rle.Decode(_ext.Span(Data, (int)(_ext.End - Data)), Width * Height, out _)
        ?? throw new InvalidDataException($"Obraz 0x{Desc:X8}: dane RLE nie dekodują się do {Width}×{Height}");

    /// <summary>The image's own palette, or null when it uses the global one.</summary>
    public Palette? LocalPalette(FlashBlock ext)
    {
        // At most 256 entries of 4 bytes are checked and read. 16 colours need 64 bytes inside the
        // block, otherwise the result is null.
        if (!HasLocalPalette || !ext.Contains(LocalPalettePtr, (int)Math.Min(ColourCount, 256u) * 4)) return null;
        return Palette.Read(ext, LocalPalettePtr, (int)Math.Min(ColourCount, 256u), $"lokalna 0x{LocalPalettePtr:X8}");
    }

    /// <summary>End of the image's slot: the next descriptor (if any) or the end of the data in flash.</summary>
    public uint SlotEnd
    {
        get
        {
            uint e = Data + (uint)RleLength;
            // Checked first: a descriptor within 4 bytes after the stream ends the slot, padding
            // included.
            if (Desc >= e && Desc - e <= 4) return Desc;            // descriptor right after the data
            if (IsLastInFlash(e)) return _ext.AllocLimit;           // last one – the free region to the trailer
            // Zero padding up to the next multiple of 4 also belongs to the slot.
            uint e2 = e + 4 & ~3u;
            // e + 4 is rounded down to 4, so an end at 0x1000 needs 4 zero bytes up to 0x1004 and
            // an end at 0x1001 needs 3. Contains keeps the read inside the block.
            if (_ext.Contains(e2 - 1) && !_ext.Span(e, (int)(e2 - e)).ContainsAnyExcept((byte)0)) return e2;
            return e;
        }
    }
    private bool IsLastInFlash(uint dataEnd)
    {
        // Up to four zero bytes, then only fill bytes, must run up to the trailer for the image to
        // count as last.
        int i = _ext.Off(dataEnd), t = _ext.TrailerOffset;
        for (int zeros = 0; i < t && _ext.Data[i] == 0x00 && zeros < 4; i++, zeros++) ;
        while (i < t && _ext.Data[i] == FlashBlock.FillByte) i++;
        return i >= t;
    }
    /// <summary>How many bytes belong to the image's slot (data) now.</summary>
    public int Capacity => (int)(SlotEnd - Data);

    /// <summary>
    /// Only an append moves the header. In-place edits keep it.
    /// </summary>
    public bool IsRelocated => Header != OrigHeader;
    /// <summary>
    /// Also catches descriptor-only changes such as a new size.
    /// </summary>
    public bool IsModified => Edited || IsRelocated || !_ext.Span(Desc, DescSize).SequenceEqual(OrigDescBytes);
    public override string ToString() => $"0x{Desc:X8} {Width}×{Height}";
}

public sealed record RgbaImage(int Width, int Height, byte[] Rgba);
