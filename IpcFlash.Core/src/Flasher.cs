namespace IpcFlash.Core;

using System.Diagnostics;
using CPEdit.Core;

/// <summary>
/// High-level flashing logic over UDS:
/// programming session, SBL download, PBL erase, download, (optional verify), reset.
///
/// I/O safety rules:
///   * erase regions are whole PBL erase sectors;
///   * pre-write validation: nothing outside main flash / ext flash, overlap check, alignment,
///     every erased sector fully covered by data.
/// </summary>
public sealed class Flasher
{
    private readonly Uds _uds;
    public Flasher(Uds uds) { _uds = uds; }
    public Action<string>? Log { get; set; }
    public Action<string, double>? Progress { get; set; }               // phase, 0..1
    public CancellationToken Cancel { get; set; } = CancellationToken.None;
    public bool Verify { get; set; } = false;                           // re-read after write

    /// <summary>Quiet-bus mode: EnterProgramming switches the UDS layer to its quiet bus before the programming session.</summary>
    public bool QuietBus { get; set; } = false;

    public Action<TransferInfo>? Transfer { get; set; }
    /// <summary>
    /// How often (in %) a phase logs elapsed/est. and KB/s (the erase phase is not logged here).
    /// Default 10 = every 10%. 0 = silence.
    /// </summary>
    public int LogEveryPercent { get; set; } = 10;

    private string? _phase;
    private long _phaseTotal;
    private int _lastPct;
    private readonly Stopwatch _phaseSw = new();

    private void Say(string m) => Log?.Invoke(m);

    private void Step(string phase, long done, long total)
    {
        // A new phase name, a new total or a negative done restarts the phase clock and the
        // percent counter.
        if (phase != _phase || total != _phaseTotal || done < 0)
        {
            _phase = phase; _phaseTotal = total; _lastPct = 0; _phaseSw.Restart();
        }
        double elapsed = _phaseSw.Elapsed.TotalSeconds;
        // No rate is reported for the first 0.2 s, so that early tiny samples give no absurd KB/s
        // or ETA.
        double bps = elapsed > 0.2 && done > 0 ? done / elapsed : 0;
        var etaSpan = bps > 0 && total > done ? TimeSpan.FromSeconds((total - done) / bps) : (TimeSpan?)null;
        var t = new TransferInfo(phase, done, total, bps, etaSpan);
        Progress?.Invoke(phase, t.Fraction);
        Transfer?.Invoke(t);
        int pct = total <= 0 ? 0 : (int)(100 * done / total);
        // Logs each time pct crosses another multiple of LogEveryPercent: with 10, going from 15
        // to 23 logs once. The erase phase is recognised by its localized name, which must match
        // the string passed in WriteVbf.
        if (LogEveryPercent > 0 && phase != Lang.L("Kasowanie", "Erasing") && pct / LogEveryPercent > _lastPct / LogEveryPercent) { _lastPct = pct; Say("  " + t.Text); }
    }

    /// <summary>
    /// Main spans 0x5000–0xFFFFF and ext spans 0x30000000–0x301FFFFF, with end = Start+Length
    /// exclusive.
    /// </summary>
    public static readonly (uint Start, uint Length, string Name)[] Areas =
    {
        (Firmware.MainBase, Firmware.MainSize, "main"),
        (Firmware.ExtBase, Firmware.ExtSize, "ext flash"),
    };
    /// <summary>
    /// ulong keeps start+len from wrapping. A range straddling both areas, or lying in neither,
    /// gives null.
    /// </summary>
    private static (uint Start, uint Length, string Name)? AreaOf(uint start, uint len) =>
        Areas.Where(a => start >= a.Start && (ulong)start + len <= (ulong)a.Start + a.Length).Select(a => new (uint Start, uint Length, string Name)?(a)).FirstOrDefault();

    /// <summary>
    /// RESCUE: waits for a cluster power-cycle and keeps trying to catch the programming session
    /// until the bootloader answers or the time runs out.
    /// </summary>
    public void WaitForBootloader(int maxMs = 600_000)
    {
        Say(Lang.L($">>> RATUNEK: wyłącz i włącz teraz zasilanie licznika (KL30 off/on) – czekam do {maxMs / 60000.0:0.#} min na bootloader <<<",
                   $">>> RESCUE: power-cycle the cluster now (KL30 off/on) – waiting up to {maxMs / 60000.0:0.#} min for the bootloader <<<"));
        var sw = Stopwatch.StartNew();
        bool ok = _uds.CatchProgrammingSession(maxMs, i =>
        {
            Progress?.Invoke(Lang.L("Czekanie na PBL", "Waiting for PBL"), Math.Min(1.0, sw.ElapsedMilliseconds / (double)maxMs));
            // Progress tracks elapsed time against maxMs. A status line is logged every 200
            // attempts.
            if (i > 0 && i % 200 == 0) Say(Lang.L($"  wciąż czekam ({sw.Elapsed:m\\:ss}, prób: {i})…",
                                                  $"  still waiting ({sw.Elapsed:m\\:ss}, attempts: {i})…"));
        }, Cancel);
        // Not catching the session in time aborts the whole programming entry.
        if (!ok) throw new UdsException(Lang.L($"RATUNEK: bootloader nie odpowiedział na 10 02 w ciągu {maxMs / 60000.0:0.#} min",
                                                $"RESCUE: bootloader did not answer 10 02 within {maxMs / 60000.0:0.#} min"));
        Say(Lang.L($"Bootloader złapany po {sw.Elapsed.TotalSeconds:F1} s", $"Bootloader caught after {sw.Elapsed.TotalSeconds:F1} s"));
    }

    /// <param name="rescue">Wait for the bootloader after a physical power-cycle (up to 10 min) first.</param>
    public void EnterProgramming(VbfImage sbl, bool rescue = false)
    {
        // A wrong part type is refused before anything is sent on the bus.
        if (!string.Equals(sbl.PartType, "SBL", StringComparison.OrdinalIgnoreCase))
            throw new UdsException(Lang.L($"VBF SBL ma typ części {sbl.PartType}, oczekiwano SBL", $"SBL VBF has part type {sbl.PartType}, expected SBL"));
        // The quiet bus is switched on before the rescue wait and the session start.
        if (QuietBus && !_uds.BusQuiet) _uds.QuietBus();
        if (rescue) WaitForBootloader();
        Say(Lang.L("Start sesji programowania", "Starting programming session"));
        _uds.StartDiagnosticSession(2);
        Say(Lang.L("Security access (odblokowanie ECU)", "Security access (unlocking ECU)"));
        _uds.SecurityAccess();
        Say(Lang.L($"Wgrywanie bootloadera {sbl.PartNumber}", $"Writing bootloader {sbl.PartNumber}"));
        foreach (var r in sbl.Regions)
        {
            Cancel.ThrowIfCancellationRequested();
            Timed($"SBL 0x{r.Addr:X}", r.Data.Length, () => _uds.Download(r.Addr, r.Data, n => Step("SBL", n, r.Data.Length)));
        }
        Say(Lang.L($"Uruchamianie procedury 0x0301 (przekazanie sterowania do SBL, call 0x{sbl.Call:X})",
                   $"Starting routine 0x0301 (handing control to the SBL, call 0x{sbl.Call:X})"));
        // Called only after every SBL block has been downloaded.
        _uds.StartSbl(sbl.Call);
    }

    /// <summary>
    /// Erase plan: the VBF's erase ranges (or, without them, the data blocks) snapped to the PBL
    /// erase sectors that cover them, merged.
    /// </summary>
    public static List<EraseRegion> PlanErase(VbfImage img)
    {
        // The VBF's erase ranges win. Without any, the non-empty data blocks define what is
        // erased.
        IEnumerable<(uint Start, uint Length)> spans = img.Erase is var e && e.Count > 0
            ? e.Select(x => (x.Start, x.Length))
            : img.Regions.Where(r => r.Data.Length > 0).Select(r => (r.Addr, (uint)r.Data.Length));
        var regions = new List<VbfRegion>();
        foreach (var (start, len) in spans)
        {
            var ends = FlashSectors.Covering(start, len);
            // The covering sectors must reach from start to start+len. An empty result or a short
            // cover means the range is outside the sector table.
            if (ends.Count == 0 || ends[0].Start > start || ends[^1].End < start + len)
                throw new UdsException(Lang.L($"zakres 0x{start:X8}+0x{len:X} leży poza main 0x5000–0xFFFFF / ext 0x30000000–0x301FFFFF – odmowa (ochrona PBL)",
                    $"range 0x{start:X8}+0x{len:X} lies outside main 0x5000–0xFFFFF / ext 0x30000000–0x301FFFFF – refused (PBL protection)"));
            regions.AddRange(ends);
        }
        return FlashSectors.Merge(regions).Select(r => new EraseRegion(r.Start, r.Length)).ToList();
    }

    /// <summary>
    /// PRE-WRITE VALIDATION (run BEFORE any ERASE):
    ///  1) erase regions are non-empty, inside one area, cover whole PBL erase sectors and do not overlap;
    ///  2) blocks do not overlap, lie inside one area, are word-aligned and are fully covered by erase regions;
    ///  3) every erased sector is fully covered by block data.
    /// </summary>
    public static void ValidatePlan(VbfImage img, IReadOnlyList<EraseRegion> erase, Action<string>? warn = null)
    {
        if (img.Regions.Count == 0) throw new UdsException(Lang.L("VBF nie ma bloków danych", "VBF has no data blocks"));
        foreach (var e in erase)
        {
            if (e.Length == 0) throw new UdsException(Lang.L($"region kasowania {e} ma zerową długość", $"erase region {e} has zero length"));
            if (AreaOf(e.Start, e.Length) == null)
                throw new UdsException(Lang.L($"region kasowania {e} leży poza main 0x5000–0xFFFFF / ext 0x30000000–0x301FFFFF – odmowa (ochrona PBL)",
                    $"erase region {e} lies outside main 0x5000–0xFFFFF / ext 0x30000000–0x301FFFFF – refused (PBL protection)"));
            var ends = FlashSectors.Covering(e.Start, e.Length);
            // An erase region must begin and end exactly on sector boundaries; partial sectors are
            // refused.
            if (ends.Count == 0 || ends[0].Start != e.Start || ends[^1].End != e.End)
                throw new UdsException(Lang.L($"region kasowania {e} nie obejmuje całkowitej liczby sektorów kasowania PBL",
                    $"erase region {e} does not cover a whole number of PBL erase sectors"));
        }
        // Only neighbours are compared, so this relies on erase being sorted by Start.
        for (int i = 1; i < erase.Count; i++)
            if (erase[i].Start < erase[i - 1].End)
                throw new UdsException(Lang.L($"regiony kasowania {erase[i - 1]} i {erase[i]} nakładają się", $"erase regions {erase[i - 1]} and {erase[i]} overlap"));
        // Empty blocks are ignored for overlap and coverage.
        var regs = img.Regions.Where(r => r.Data.Length > 0).OrderBy(r => r.Addr).ToList();
        for (int i = 1; i < regs.Count; i++)
            if (regs[i].Addr < regs[i - 1].End)
                throw new UdsException(Lang.L($"bloki 0x{regs[i - 1].Addr:X8} i 0x{regs[i].Addr:X8} nakładają się", $"blocks 0x{regs[i - 1].Addr:X8} and 0x{regs[i].Addr:X8} overlap"));
        foreach (var r in regs)
        {
            if (AreaOf(r.Addr, (uint)r.Data.Length) == null)
                throw new UdsException(Lang.L($"blok 0x{r.Addr:X8}+0x{r.Data.Length:X} leży poza obszarami flash – odmowa", $"block 0x{r.Addr:X8}+0x{r.Data.Length:X} lies outside the flash areas – refused"));
            // Start address must be a multiple of 4, so 0x5002 is refused.
            if ((r.Addr & 3) != 0)
                throw new UdsException(Lang.L($"blok 0x{r.Addr:X8} nie jest wyrównany do słowa", $"block 0x{r.Addr:X8} is not word-aligned"));
            // block covered by erase regions
            uint pos = r.Addr;
            while (pos < r.End)
            {
                var e = erase.FirstOrDefault(x => pos >= x.Start && pos < x.End);
                // Zero-length erase regions were rejected above, so a zero Length here can only be
                // the default from FirstOrDefault, meaning no region contains pos.
                if (e.Length == 0) throw new UdsException(Lang.L($"blok 0x{r.Addr:X8}+0x{r.Data.Length:X}: 0x{pos:X8} nie leży w żadnym regionie kasowania",
                                                                $"block 0x{r.Addr:X8}+0x{r.Data.Length:X}: 0x{pos:X8} is not inside any erase region"));
                // Jump to the end of the containing region so a block that spans adjacent regions
                // is checked one region at a time.
                pos = Math.Min(r.End, e.End);
            }
        }
        // every byte of an erased sector must be covered by block data, otherwise it would stay blank
        foreach (var e in erase)
        {
            // Sweep over the blocks in address order. "covered" is the first byte not yet backed
            // by data. For example, sector 0x5000–0x6FFF with a single block 0x5000+0x1000 leaves
            // covered at 0x6000, so Gap reports 0x6000–0x6FFF.
            uint covered = e.Start;
            foreach (var r in regs.Where(r => r.End > e.Start && r.Addr < e.End))
            {
                if (r.Addr > covered) throw Gap(e, covered, r.Addr);
                covered = Math.Max(covered, r.End);
            }
            if (covered < e.End) throw Gap(e, covered, e.End);
        }
    }
    private static UdsException Gap(EraseRegion e, uint from, uint to) => new(Lang.L(
        $"PBL kasuje całe sektory {e}, ale VBF nie ma danych dla 0x{from:X8}–0x{to - 1:X8} – ta część zostałaby " +
        "pusta (tak delta na stronach 4 KB zabiła testowy licznik, docs/28). Zbuduj deltę ponownie przez CPEdit vbf-delta (sektorową) albo wgraj pełny obraz.",
        $"PBL erases whole sectors {e}, but the VBF has no data for 0x{from:X8}–0x{to - 1:X8} – that part would be left " +
        "blank (this is how a delta on 4 KB pages killed a test cluster, docs/28). Rebuild the delta with CPEdit vbf-delta (sector-based) or write the full image."));

    /// <summary>ERASE + DOWNLOAD + (verify) of one image, guarded by pre-write validation.</summary>
    public void WriteVbf(VbfImage img)
    {
        var erase = PlanErase(img);
        // Validation throws before the first EraseMemory, so a rejected plan leaves the flash
        // untouched.
        ValidatePlan(img, erase, Say);                                // before ANY erase
        // Counts only block bytes, so erase time is not part of this bar.
        long total = img.TotalBytes;                                  // the byte bar covers only the writing, not the erase
        Say(Lang.L($"{img.PartNumber} ({img.PartType}): bloki: {img.Regions.Count}, {total} B; PBL kasuje regionów: {erase.Count} (całe sektory{(img.Erase.Count == 0 ? ", wyznaczone z bloków" : "")}): ",
                    $"{img.PartNumber} ({img.PartType}): blocks: {img.Regions.Count}, {total} B; PBL erase regions: {erase.Count} (whole sectors{(img.Erase.Count == 0 ? ", derived from the blocks" : "")}): ")
            + string.Join(", ", erase.Take(8)) + (erase.Count > 8 ? ", …" : ""));
        var sw = Stopwatch.StartNew();
        for (int i = 0; i < erase.Count; i++)
        {
            Cancel.ThrowIfCancellationRequested();
            var e = erase[i];
            Say(Lang.L($"Kasowanie {e}", $"Erasing {e}"));
            // Erase progress counts regions done, not bytes.
            Step(Lang.L("Kasowanie", "Erasing"), i, erase.Count);
            var t = Stopwatch.StartNew();
            Erase(e.Start, e.Length);                                 // quiet bus: per covered sector
            Say(Lang.L($"  skasowano w {t.Elapsed.TotalSeconds:F1} s", $"  erased in {t.Elapsed.TotalSeconds:F1} s"));
        }
        long done = 0;
        foreach (var r in img.Regions.OrderBy(r => r.Addr))
        {
            if (r.Data.Length == 0) continue;
            Cancel.ThrowIfCancellationRequested();
            // Offset of this block within the image total, so the bar rises across all blocks
            // instead of restarting.
            long baseDone = done;
            Timed(Lang.L($"blok 0x{r.Addr:X8}+0x{r.Data.Length:X}", $"block 0x{r.Addr:X8}+0x{r.Data.Length:X}"), r.Data.Length,
                  () => _uds.Download(r.Addr, r.Data, n => Step(Lang.L("Zapis", "Writing"), baseDone + n, total)));
            done += r.Data.Length;
        }
        if (Verify) VerifyBlocks(img);
        Say(Lang.L($"{img.PartNumber} zapisany w {sw.Elapsed.TotalSeconds:F1} s", $"{img.PartNumber} written in {sw.Elapsed.TotalSeconds:F1} s"));
    }

    /// <summary>
    /// PRE-WRITE VALIDATION of the WHOLE set of images BEFORE ANY erase: per image = ValidatePlan,
    /// across images = erase regions of different images must not overlap.
    /// </summary>
    public static void ValidateAll(IReadOnlyList<VbfImage> imgs, Action<string>? warn = null)
    {
        if (imgs.Count == 0) throw new UdsException(Lang.L("nic do zapisania", "nothing to write"));
        // All plans are built first, so a PlanErase failure for any image also happens before any
        // erase.
        var plans = imgs.Select(i => (Img: i, Erase: PlanErase(i))).ToList();
        foreach (var (img, erase) in plans)
            try { ValidatePlan(img, erase, warn); }
            catch (UdsException e) { throw new UdsException($"{img.PartNumber} ({img.PartType}): {e.Message}"); }
        // Half-open overlap test: regions that merely touch, with one ending where the other
        // starts, are allowed.
        for (int a = 0; a < plans.Count; a++)
            for (int b = a + 1; b < plans.Count; b++)
                foreach (var ra in plans[a].Erase)
                    foreach (var rb in plans[b].Erase)
                        if (ra.Start < rb.End && rb.Start < ra.End)
                            throw new UdsException(Lang.L($"{plans[a].Img.PartNumber} i {plans[b].Img.PartNumber} kasują ten sam obszar: {ra} / {rb}",
                                                           $"{plans[a].Img.PartNumber} and {plans[b].Img.PartNumber} erase the same area: {ra} / {rb}"));
    }

    /// <summary>Write of a LIST of images -- EVERY one through WriteVbf, BUT the set is checked FIRST (ValidateAll).</summary>
    public void WriteAll(IReadOnlyList<VbfImage> imgs)
    {
        // The whole set is checked before the first image is erased. WriteVbf then plans and
        // validates each image again.
        ValidateAll(imgs, Say);   // before ANY erase
        var sw = Stopwatch.StartNew();
        for (int i = 0; i < imgs.Count; i++)
        {
            Cancel.ThrowIfCancellationRequested();
            Say(Lang.L($"=== obraz {i + 1}/{imgs.Count}: {imgs[i].PartNumber} ({imgs[i].PartType}) ===",
                       $"=== image {i + 1}/{imgs.Count}: {imgs[i].PartNumber} ({imgs[i].PartType}) ==="));
            WriteVbf(imgs[i]);
        }
        Say(Lang.L($"Wszystkie obrazy ({imgs.Count}) zapisane w {sw.Elapsed:m\\:ss}", $"All images ({imgs.Count}) written in {sw.Elapsed:m\\:ss}"));
    }

    public void VerifyBlocks(VbfImage img)   // what we read back IS what we wrote
    {
        long total = img.TotalBytes, done = 0;
        foreach (var r in img.Regions.OrderBy(r => r.Addr))
        {
            if (r.Data.Length == 0) continue;
            Cancel.ThrowIfCancellationRequested();
            long baseDone = done;
            byte[] back = Array.Empty<byte>();
            Timed(Lang.L($"weryfikacja 0x{r.Addr:X8}+0x{r.Data.Length:X}", $"verify 0x{r.Addr:X8}+0x{r.Data.Length:X}"), r.Data.Length,
                  () => back = _uds.Upload(r.Addr, (uint)r.Data.Length, n => Step(Lang.L("Weryfikacja", "Verifying"), baseDone + n, total)));
            // A short read-back also stops the prefix. When the mismatch lies past the returned
            // data, "--" is shown.
            int n = r.Data.AsSpan().CommonPrefixLength(back);
            if (n < r.Data.Length)
            {
                string found = n < back.Length ? back[n].ToString("X2") : "--";
                throw new UdsException(Lang.L($"VERIFY: BŁĄD WERYFIKACJI pod 0x{r.Addr + n:X8}: zapisano {r.Data[n]:X2}, odczytano {found}", $"VERIFY: MISMATCH at 0x{r.Addr + n:X8}: wrote {r.Data[n]:X2}, read back {found}"));
            }
            done += r.Data.Length;
        }
        Say(Lang.L("weryfikacja OK", "verify OK"));
    }

    /// <summary>Full image of the target area: all blocks must lie in that area, then written like WriteVbf.</summary>
    public void WriteFull(FlashTarget target, VbfImage img)
    {
        uint areaBase = target == FlashTarget.Main ? Firmware.MainBase : Firmware.ExtBase;
        // Each block's containing area must start at the target's base, so blocks in the other
        // area or outside both are refused.
        if (img.Regions.Any(r => AreaOf(r.Addr, (uint)r.Data.Length) is not { Start: var s } || s != areaBase))
            throw new UdsException(Lang.L($"{img.PartNumber}: bloki nie leżą w obszarze {target}", $"{img.PartNumber}: blocks are not in the {target} area"));
        WriteVbf(img);
    }

    /// <summary>ERASE a region — on the quiet bus: per covered sector.</summary>
    private void Erase(uint start, uint len)
    {
        // Without the quiet bus the whole region is one request. On the quiet bus each sector is
        // its own request, with cancellation checked between them.
        if (!_uds.BusQuiet) { _uds.EraseMemory(start, len); return; }
        foreach (var s in FlashSectors.Covering(start, len))
        {
            Cancel.ThrowIfCancellationRequested();
            _uds.EraseMemory(s.Start, s.Length);
        }
    }

    /// <summary>Delta: erases and programs only the sectors covering changed 4 KB pages of the full target image. No changes = nothing written.</summary>
    public void WriteDelta(FlashTarget target, VbfImage img, byte[] current, uint currentBase)
    {
        var full = BuildFullImage(target, img);
        // current must be a dump of the whole target area, taken from the area base.
        if (current.Length != full.Length || currentBase != (target == FlashTarget.Main ? Firmware.MainBase : Firmware.ExtBase))
            throw new UdsException(Lang.L("Delta: rozmiar/baza bieżącego obrazu nie pasuje do obszaru docelowego", "Delta: size/base of the current image does not match the target area"));
        var pages = ChangedPages(current, full);
        // Identical content means nothing is erased or written.
        if (pages.Count == 0) { Say(Lang.L("Delta: brak zmian", "Delta: no changes")); return; }
        // Changed pages are widened to whole PBL sectors and merged, and their data is cut from
        // the full image. Every erased sector is therefore rewritten completely, including its
        // unchanged pages.
        var ranges = FlashSectors.Merge(pages.SelectMany(p => FlashSectors.Covering(currentBase + (uint)p, PageSize)))
                                 .Select(x => new FlashRegion(x.Start, full[(int)(x.Start - currentBase)..(int)(x.End - currentBase)]))
                                 .ToList();
        uint total = (uint)ranges.Sum(r => r.Data.Length);
        Say(Lang.L($"Delta: zmienione strony: {pages.Count} -> regiony sektorów PBL: {ranges.Count}, {total} B", $"Delta: changed pages: {pages.Count} -> PBL sector regions: {ranges.Count}, {total} B"));
        int done = 0;
        foreach (var r in ranges)
        {
            Cancel.ThrowIfCancellationRequested();
            Say(Lang.L($"Kasowanie 0x{r.Addr:X8}+0x{r.Data.Length:X}", $"Erasing 0x{r.Addr:X8}+0x{r.Data.Length:X}"));
            Erase(r.Addr, (uint)r.Data.Length);
            int baseDone = done;
            Timed($"region 0x{r.Addr:X8}", r.Data.Length, () => _uds.Download(r.Addr, r.Data, n => Step("Delta", baseDone + n, total)));
            done += r.Data.Length;
        }
    }

    /// <summary>On the quiet bus: how long Reset keeps idle-pinging after the ECU reset.</summary>
    public int WakeDelayMs { get; set; } = 2500;

    /// <summary>
    /// Sends the ECU reset; on the quiet bus idle-pings until the wake deadline, then ends the quiet phase.
    /// </summary>
    public void Reset()
    {
        Say(Lang.L("Wysyłanie resetu ECU", "Sending ECU reset"));
        _uds.EcuReset();
        if (_uds.BusQuiet)
        {
            var deadline = _uds.Clock() + WakeDelayMs;
            // Keeps idle-pinging every 50 ms until WakeDelayMs has passed on the UDS clock.
            while (_uds.Clock() < deadline) { _uds.QuietTick(false); Thread.Sleep(50); }   // strictly idle pinging to the deadline
        }
        // Called whether or not the bus was quiet.
        FinishQuiet();
    }
    /// <summary>End of the quiet phase.</summary>
    public void FinishQuiet() => _uds.EndQuiet();

    /// <summary>
    /// DIAGNOSTIC dump: reads [addr..addr+len] either by ReadMemoryByAddress in 256-byte chunks or by upload.
    /// </summary>
    public byte[] DumpMemory(uint addr, uint len, bool useReadMemory = false)
    {
        Say(Lang.L($"Zrzut pamięci 0x{addr:X8}+0x{len:X}", $"Memory dump 0x{addr:X8}+0x{len:X}"));
        if (useReadMemory)
        {
            var data = new byte[len];
            // Reads in 256-byte chunks, with a shorter last one: len 0x250 gives 0x100, 0x100 and
            // 0x50. Only the first l bytes of each response are kept. A len of 0 returns an empty
            // array without reading.
            for (uint o = 0; o < len; o += 0x100)
            {
                Cancel.ThrowIfCancellationRequested();
                uint l = Math.Min(0x100, len - o);
                _uds.ReadMemoryByAddress(addr + o, l).AsSpan(0, (int)l).CopyTo(data.AsSpan((int)o));
                Step(Lang.L("Zrzut", "Dump"), o + l, len);
            }
            return data;
        }
        byte[] dumped = Array.Empty<byte>();
        // Cancellation is checked inside the progress callback, so a long upload can stop
        // mid-transfer.
        Timed(Lang.L("zrzut", "dump"), (int)len, () => dumped = _uds.Upload(addr, len, n => { Cancel.ThrowIfCancellationRequested(); Step(Lang.L("Zrzut", "Dump"), n, len); }));
        return dumped;
    }

    private void Timed(string what, int bytes, Action a)
    {
        var sw = Stopwatch.StartNew();
        a();
        // A 1 ms floor keeps the rate finite for very fast transfers.
        double s = Math.Max(sw.Elapsed.TotalSeconds, 0.001);
        Say(Lang.L($"  {what}: {bytes} B w {s:F2} s = {bytes / s / 1024.0:F2} KB/s ({bytes * 8 / s / 1000.0:F1} kbit/s)",
                   $"  {what}: {bytes} B in {s:F2} s = {bytes / s / 1024.0:F2} KB/s ({bytes * 8 / s / 1000.0:F1} kbit/s)"));
    }

    // ----- delta: image builder + changed pages (full area) -----
    public const uint PageSize = 4096;
    private static byte[] BuildFullImage(FlashTarget target, VbfImage img)
    {
        uint start = target == FlashTarget.Main ? Firmware.MainBase : Firmware.ExtBase;
        int size = target == FlashTarget.Main ? Firmware.MainSize : Firmware.ExtSize;
        var buf = new byte[size];
        // Bytes not covered by any block stay erased (0xFF), as a plain VBF write leaves them. A
        // page counts as changed wherever the current flash differs from it.
        Array.Fill(buf, (byte)0xFF);
        // Assumes every block lies inside the target area. Otherwise the offset is out of range
        // and Array.Copy throws.
        foreach (var r in img.Regions) Array.Copy(r.Data, 0, buf, (int)(r.Addr - start), r.Data.Length);
        return buf;
    }
    private static List<int> ChangedPages(byte[] cur, byte[] nw)
    {
        var pages = new List<int>();
        // Both area sizes are whole multiples of PageSize, so every compared page is a full 4 KB.
        // Entries are byte offsets from the area base.
        for (int p = 0; p < nw.Length; p += (int)PageSize)
            if (!cur.AsSpan(p, Math.Min((int)PageSize, nw.Length - p)).SequenceEqual(nw.AsSpan(p, Math.Min((int)PageSize, nw.Length - p))))
                pages.Add(p);
        return pages;
    }
}
