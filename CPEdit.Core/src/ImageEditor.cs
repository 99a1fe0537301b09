namespace CPEdit.Core;

/// <summary>
/// Outcome of a change to an image.
/// </summary>
public sealed class ReplacePlan
{
    public required ImageEntry Image { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required byte[] Indices { get; init; }
    public required byte[] Rle { get; init; }

    public Placement Placement { get; set; }
    /// <summary>Where the 12-byte header will be (in place = old address).</summary>
    public uint TargetHeader { get; set; }
    /// <summary>Where the stream will be.</summary>
    public uint TargetData { get; set; }
    /// <summary>How much flash the new data takes after the change.</summary>
    public int NeededBytes { get; set; }
    public int Capacity { get; set; }
    public uint FreeBefore { get; set; }
    public uint FreeAfter { get; set; }
    public int ApproximatedPixels { get; set; }
    public int ColoursUsed { get; set; }

    public List<string> Errors { get; } = new();
    public List<string> Warnings { get; } = new();
    /// <summary>
    /// Unchanged and Impossible plans are never applicable, even with no errors.
    /// </summary>
    public bool CanApply => Errors.Count == 0 && Placement is Placement.InPlace or Placement.Append;
}

/// <summary>
/// Image editor applied to a Firmware: planning, then replacing in a copy of the flash.
/// </summary>
public sealed class ImageEditor
{
    public ImageEditor(Firmware fw) => Fw = fw;
    public Firmware Fw { get; }
    private FlashBlock Ext => Fw.Ext;

    /// <summary>RLE length rounded up to 4 bytes + 1 terminator (always leaves a 0x00 behind).</summary>
    static int Align4(int n) => n + 3 & ~3;
    /// <summary>
    /// Always leaves at least one zero byte after the stream: 10 becomes 12, 11 becomes 12, 12
    /// becomes 16.
    /// </summary>
    static int PaddedLength(int rle) => Align4(rle + 1);

    public ReplacePlan Plan(ImageEntry img, int w, int h, ReadOnlySpan<byte> rgba, Palette globalPalette)
    {
        var pal = Fw.PaletteFor(img, globalPalette);
        bool sizeSame = w == img.Width && h == img.Height;
        // Decoding the current stream throws if it is corrupt, but only when the size is
        // unchanged.
        byte[]? old = sizeSame ? img.Pixels() : null;
        var q = Quantizer.Quantize(rgba, pal, img.Transparent, old);

        var p = PlanIndices(img, w, h, q.Indices);
        p.ApproximatedPixels = q.ApproximatedPixels;
        p.ColoursUsed = q.ColoursUsed;
        if (q.ApproximatedPixels > 0)
            p.Warnings.Add($"{q.ApproximatedPixels} pikseli nie ma dokładnego koloru w palecie ({pal.Label}) – użyto najbliższego.");
        if (img.HasLocalPalette)
            p.Warnings.Add($"Obraz ma własną paletę {pal.Count} kolorów – dostępne są tylko te kolory.");
        return p;
    }

    /// <summary>Same as Plan, but takes the indices directly.</summary>
    public ReplacePlan PlanIndices(ImageEntry img, int w, int h, byte[] indices)
    {
        byte[] rle = Rle.Encode(indices);
        var p = new ReplacePlan { Image = img, Width = w, Height = h, Indices = indices, Rle = rle,
            Capacity = img.Capacity, FreeBefore = Ext.FreeBytes, FreeAfter = Ext.FreeBytes };

        if (w < 1 || h < 1) p.Errors.Add("Pusty obraz.");
        if (w > Firmware.ScreenW || h > Firmware.ScreenH) p.Errors.Add($"Obraz {w}×{h} jest większy niż ekran 400×240.");
        if (indices.Length != w * h) p.Errors.Add("Liczba pikseli nie zgadza się z wymiarami.");
        // Sanity check of the encoder: decode back and compare.
        byte[]? chk = Rle.Decode(rle, w * h, out int consumed);
        // The decoder must consume exactly the encoded bytes, so extra trailing output from the
        // encoder also fails.
        if (chk == null || consumed != rle.Length || !chk.AsSpan().SequenceEqual(indices))
            p.Errors.Add("Wewnętrzny błąd kodera RLE (dane nie dekodują się z powrotem).");
        // Target addresses stay zero on an impossible plan.
        if (p.Errors.Count > 0) { p.Placement = Placement.Impossible; return p; }

        bool resized = w != img.Width || h != img.Height;
        if (resized)
            p.Warnings.Add($"Zmiana wymiarów {img.Width}×{img.Height} → {w}×{h}. Pozycja na ekranie (lewy górny róg) zostaje ta sama – " +
                           "sprawdź, czy obraz nie wyjdzie poza ekran ani nie zasłoni innych elementów.");

        // Nothing actually changed in the result (e.g. the same image loaded again).
        bool identical = !resized && rle.Length == img.RleLength
                         && Ext.Span(img.Data, rle.Length).SequenceEqual(rle);
        // An unchanged plan writes nothing, not even the descriptor.
        if (identical)
        {
            p.Placement = Placement.Unchanged;
            p.TargetData = img.Data; p.TargetHeader = img.Header;
            p.NeededBytes = img.RleLength;
            return p;
        }

        // The +1 keeps room for the terminating zero. With capacity 99 and a 97-byte stream, the
        // padded 100 bytes exceed the slot, so NeededBytes is capped at 99 and Apply cuts the
        // padding at the slot end.
        if (rle.Length + 1 <= img.Capacity)
        {
            p.Placement = Placement.InPlace;
            p.TargetHeader = img.Header; p.TargetData = img.Data;
            p.NeededBytes = Math.Min(PaddedLength(rle.Length), img.Capacity);
            // Uses the same rule as FreeStart: a 16-byte reserve, then round up to 16. The long
            // arithmetic clamps at zero.
            if (img.SlotEnd == Ext.AllocLimit)     // the image sat at the end of the free space – it will free up
                p.FreeAfter = (uint)Math.Max(0, (long)Ext.AllocLimit - (long)AlignUp16(img.Data + (uint)PaddedLength(rle.Length) + 16));
            return p;
        }

        uint start = Ext.FreeStart;
        // Header and stream are contiguous: a 500-byte stream needs 12 + 504 = 516 bytes.
        int needed = ImageEntry.HeaderSize + PaddedLength(rle.Length);
        p.NeededBytes = needed;
        if ((ulong)start + (uint)needed > Ext.AllocLimit)
        {
            p.Placement = Placement.Impossible;
            p.Errors.Add($"Brak miejsca we flashu zewnętrznym: potrzeba {needed} B, wolne {Ext.FreeBytes} B.");
            return p;
        }

        p.Placement = Placement.Append;
        p.TargetHeader = start; p.TargetData = start + ImageEntry.HeaderSize;
        p.FreeAfter = (uint)Math.Max(0, (long)Ext.AllocLimit - (long)AlignUp16(start + (uint)needed + 16));
        p.Warnings.Add($"Nowe dane ({rle.Length} B) nie mieszczą się w obecnym miejscu ({img.Capacity} B) – " +
                       $"zostaną dopisane w wolnym obszarze pod 0x{start:X8}, a wskaźniki w deskryptorze przepięte. Stare dane zostają nietknięte.");
        // Other words pointing at the old data/header, in both flash blocks:
        int stale = Ext.CountWords(img.Data) + Fw.Main.CountWords(img.Data) - 1
                  + Ext.CountWords(img.Header) + Fw.Main.CountWords(img.Header) - 1;     // -1: our own descriptor
        // Only aligned big-endian words are counted, so unrelated values that happen to match
        // count too. Each -1 removes one of the two pointers in this image's own descriptor.
        if (stale > 0)
            p.Warnings.Add($"Na stare dane/nagłówek wskazuje jeszcze {stale} innych słów – nie są zmieniane (stare dane pozostają ważne).");
        return p;
    }

    /// <summary>Rounds up to a multiple of 16.</summary>
    static uint AlignUp16(uint a) => (a + 15u) & ~0xFu;

    /// <summary>
    /// Applies the change to the in-memory copy of the flash (Fw.Ext). Nothing is saved to a file.
    /// </summary>
    public ReplacePlan Apply(ReplacePlan planned)
    {
        // Planned again against the current flash, since an earlier Apply may have moved FreeStart
        // or the slot. Only the image, size and indices are taken from the given plan.
        var p = PlanIndices(planned.Image, planned.Width, planned.Height, planned.Indices);
        if (p.Placement is Placement.Unchanged) return p;
        if (!p.CanApply) throw new InvalidOperationException(string.Join(" ", p.Errors));
        var img = p.Image;

        if (p.Placement == Placement.InPlace)
        {
            // Read before the write, because SlotEnd scans the bytes after the stream, which the
            // write changes.
            uint oldEnd = img.Data + (uint)img.RleLength;
            uint slotEnd = img.SlotEnd;
            bool freed = slotEnd == Ext.AllocLimit;
            Ext.Write(img.Data, p.Rle);
            // Zeros after the new stream up to the next multiple of 4.
            uint z0 = img.Data + (uint)p.Rle.Length;
            // Capped at the slot end so padding never reaches the next descriptor.
            uint z1 = Math.Min(img.Data + (uint)PaddedLength(p.Rle.Length), slotEnd);
            Ext.Fill(z0, (int)(z1 - z0), 0x00);
            // A slot followed by other data is instead zero-filled to its end, so no bytes of the
            // old stream remain.
            if (freed)
            {
                // The image ends at the free space – the released bytes go back to 0xEF.
                uint q1 = Math.Min(img.Data + (uint)PaddedLength((int)(oldEnd - img.Data)), slotEnd);
                if (q1 > z1) Ext.Fill(z1, (int)(q1 - z1), FlashBlock.FillByte);
            }
            else if (slotEnd > z1)      // before the next data – wipe up to it
                Ext.Fill(z1, (int)(slotEnd - z1), 0x00);
        }
        else
        {
            // The 12-byte header is copied unchanged in front of the new stream, and the old
            // header and data stay in place. The descriptor is repointed only after both are
            // written.
            byte[] desc = Ext.Span(img.Header, ImageEntry.HeaderSize).ToArray();
            Ext.Write(p.TargetHeader, desc);
            Ext.Write(p.TargetData, p.Rle);
            uint end = p.TargetData + (uint)p.Rle.Length;
            // This fits, since the plan checked header plus padded stream against AllocLimit.
            Ext.Fill(end, PaddedLength(p.Rle.Length) - p.Rle.Length, 0x00);
            // Repoint the descriptor (width/height stay the same)
            Ext.W32(img.Desc + 8, p.TargetData);
            Ext.W32(img.Desc + 12, p.TargetHeader);
        }
        // New dimensions go into the descriptor.
        Ext.W16(img.Desc, (ushort)p.Width);
        Ext.W16(img.Desc + 2, (ushort)p.Height);
        // Stride is set to the width: one index byte per pixel.
        Ext.W16(img.Desc + 4, (ushort)p.Width);

        img.Edited = true;
        // Drops the cached RleLength so Capacity and SlotEnd follow the new stream.
        img.Refresh();

        // verification: we re-decode and compare against the planned one
        if (!img.Pixels().AsSpan().SequenceEqual(p.Indices))
            throw new InvalidDataException("Weryfikacja po zapisie nie powiodła się.");
        return p;
    }

    /// <summary>Restores the image from the original bytes.</summary>
    public void Revert(ImageEntry img)
    {
        if (!img.IsModified) return;
        // An appended copy at the end of free space is reset to fill bytes from its header to its
        // padded end. A header at 0x30002000 with a 500-byte stream clears 516 bytes, up to
        // 0x30002204.
        if (img.IsRelocated && img.SlotEnd == Ext.AllocLimit)
        {
            // it also used the freed-up tail – returns to 0xEF
            uint z1 = img.Data + (uint)PaddedLength(img.RleLength);
            Ext.Fill(img.Header, (int)(z1 - img.Header), FlashBlock.FillByte);
        }
        // Original bytes from the old header to the old slot end come back, undoing an in-place
        // overwrite. Both bounds were captured when the entry was created.
        uint s = img.OrigHeader, e = img.OrigSlotEnd;
        Ext.Write(s, Ext.Original.AsSpan(Ext.Off(s), (int)(e - s)));
        // The descriptor goes back last, restoring the old pointers and size.
        Ext.Write(img.Desc, img.OrigDescBytes);
        img.Edited = false;
        img.Refresh();
    }

    public void RevertAll()
    {
        // Copies the whole original block, undoing every change to Data. Every cached stream
        // length is reset.
        Ext.Original.CopyTo(Ext.Data.AsSpan());
        foreach (var img in Fw.Images) { img.Edited = false; img.Refresh(); }
    }
}
