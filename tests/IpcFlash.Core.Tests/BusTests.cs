using CPEdit.Core;
using IpcFlash.Core;

namespace IpcFlash.Core.Tests;

/// <summary>The bus jobs end to end: FtdiLink → ElmUds → Uds → Flasher against the stand-in.</summary>
public class BusTests
{
    /// <summary>
    /// The main image is 0x4000 bytes at 0x5000 with an erase range over exactly those bytes, and
    /// the seed varies its pattern. The external image is 0x2000 bytes at 0x30000000.
    /// </summary>
    static readonly VbfRegion MainSectors = new(0x5000, 0x4000);
    static VbfImage MainImage(byte seed) => StandIn.Vbf("EXE", [(0x5000, StandIn.Pattern(0x4000, seed))], [MainSectors]);
    static VbfImage Ext() => StandIn.Vbf("DATA", [(0x30000000, StandIn.Pattern(0x2000, 3))], [new VbfRegion(0x30000000, 0x2000)]);

    [Fact]
    public void Connect_Stn_RaisesLinkAndIdentifiesAdapter()
    {
        using var s = new StandIn();
        // Connect uses a default MaxBaud of 2,000,000, which the STN adapter reaches; its request
        // limit is the STPX maximum.
        var (adapter, _, _) = s.Connect();
        Assert.True(adapter.IsStn);
        Assert.Contains("STN2120", adapter.AdapterId);
        Assert.Equal(2_000_000, adapter.LinkBaud);
        Assert.Equal(ElmUds.StpxMax, adapter.MaxRequest);
        adapter.Dispose();
    }

    [Fact]
    public void PlainElm_ProgramsAndDumpsWithinLineLimit()
    {
        using var s = new StandIn("--elm");
        var (adapter, _, flasher) = s.Connect();
        Assert.False(adapter.IsStn);
        Assert.Equal(ElmUds.ElmLineMax, adapter.MaxRequest);
        flasher.EnterProgramming(StandIn.Sbl());
        // Reading the 700-byte SBL back by ReadMemoryByAddress through the plain adapter must
        // return its bytes unchanged.
        Assert.Equal(StandIn.Sbl().Regions[0].Data, flasher.DumpMemory(0x40000000, 700, useReadMemory: true));
        adapter.Dispose();
    }

    [Fact]
    public void MemoryServices_RefusedWithoutKeyOrSbl()
    {
        using var s = new StandIn();
        var (adapter, uds, _) = s.Connect();
        // Session 2 is the UDS programming session. RequestDownload (0x34) before security access
        // is refused with NRC 0x33.
        uds.StartDiagnosticSession(2);
        var e = Assert.Throws<UdsNegativeResponse>(() => uds.Download(0x40000000, new byte[16]));
        Assert.Equal(0x33, e.Nrc);
        Assert.Equal(0x34, e.Service);
        // A seed request is answered with 0x67 (0x27 + 0x40), and a made-up key gets the negative
        // reply 7F 27 35.
        var seed = adapter.Transact([0x27, 0x01], 1000);
        Assert.Equal(0x67, seed[0]);
        Assert.Equal(new byte[] { 0x7F, 0x27, 0x35 }, adapter.Transact([0x27, 0x02, (byte)~seed[2], 0, 0], 1000));
        // Even with the key accepted, erase is refused with 0x22 and an upload from 0x20000000
        // with 0x31, because no SBL has been entered.
        uds.SecurityAccess();
        Assert.Equal(0x22, Assert.Throws<UdsNegativeResponse>(() => uds.EraseMemory(0x5000, 0x1000)).Nrc);
        Assert.Equal(0x31, Assert.Throws<UdsNegativeResponse>(() => uds.Upload(0x20000000, 16)).Nrc);
        adapter.Dispose();
    }

    [Fact]
    public void WriteBoth_VerifiesAndDumpReturnsWhatWasWritten()
    {
        using var s = new StandIn();
        var (adapter, _, flasher) = s.Connect();
        // With Verify set, the flasher checks what it wrote; the "verify OK" log line is asserted
        // below.
        flasher.Verify = true;
        var main = MainImage(1);
        var ext = Ext();
        flasher.EnterProgramming(StandIn.Sbl());
        flasher.WriteAll([main, ext]);
        Assert.Equal(main.Regions[0].Data, flasher.DumpMemory(0x5000, 0x4000));
        // The external area is read back with ReadMemoryByAddress, the main area without it.
        Assert.Equal(ext.Regions[0].Data, flasher.DumpMemory(0x30000000, 0x2000, useReadMemory: true));
        flasher.Reset();
        Assert.Contains(s.Log, l => l.Contains("verify OK") || l.Contains("weryfikacja OK"));
        // The erase waited through the response-pending reply for the final one.
        Assert.Contains(s.Log, l => l.Contains("7101FF0000"));
        adapter.Dispose();
    }

    [Fact]
    public void WriteDelta_RewritesOnlyTheChangedSector()
    {
        using var s = new StandIn();
        var (adapter, _, flasher) = s.Connect();
        // current claims 0xEF everywhere, and only byte 0x1010 differs from the new image. So only
        // the sector at 0x5000 + 0x1000 = 0x6000 counts as changed.
        var current = new byte[Firmware.MainSize];
        Array.Fill(current, (byte)0xEF);
        var changed = (byte[])current.Clone();
        changed[0x1010] = 0x42;
        var img = StandIn.Vbf("EXE", [(0x5000, changed)], []);
        flasher.EnterProgramming(StandIn.Sbl(), rescue: true);
        flasher.WriteDelta(FlashTarget.Main, img, current, 0x5000);
        Assert.Equal(changed[0x1000..0x2000], flasher.DumpMemory(0x6000, 0x1000));
        Assert.All(flasher.DumpMemory(0x5000, 0x1000), b => Assert.Equal(0xFF, b));
        Assert.Contains(s.Log, l => l.Contains("Bootloader"));
        // An image covering one sector against erased flash: the bytes it leaves out count as erased.
        var erased = new byte[Firmware.MainSize];
        Array.Fill(erased, (byte)0xFF);
        s.Log.Clear();
        flasher.WriteDelta(FlashTarget.Main, StandIn.Vbf("EXE", [(0x5000, StandIn.Pattern(0x1000, 6))], []), erased, 0x5000);
        // Only the first of the image's sectors differs from 0xFF, so exactly one changed page is
        // logged.
        Assert.Contains(s.Log, l => l.StartsWith("Delta: changed pages: 1 ") || l.StartsWith("Delta: zmienione strony: 1 "));
        adapter.Dispose();
    }

    [Fact]
    public void Eeprom_ReadAndWriteChangedRunsWithReadBack()
    {
        var file = Path.GetTempFileName();
        var image = StandIn.Pattern(EepromMap.Size, 9);
        File.WriteAllBytes(file, image);
        using var s = new StandIn("--eeprom", file);
        var (adapter, uds, flasher) = s.Connect();
        flasher.EnterProgramming(StandIn.Sbl());
        // The EEPROM is read at 0x6000_0000; its 0x800 bytes must match the whole file.
        var orig = flasher.DumpMemory(0x6000_0000, 0x800);
        Assert.Equal(image, orig);
        var cur = (byte[])orig.Clone();
        // Two far-apart bytes are flipped, so ChangedRuns yields separate runs; each run is
        // downloaded and read back before the next.
        cur[0x151] ^= 0xFF;
        cur[0x5F6] ^= 0xFF;
        foreach (var (off, data) in EepromMap.ChangedRuns(orig, cur))
        {
            uds.Download(0x6000_0000u + (uint)off, data);
            Assert.Equal(data, flasher.DumpMemory(0x6000_0000u + (uint)off, (uint)data.Length));
        }
        Assert.Equal(cur, flasher.DumpMemory(0x6000_0000, 0x800, useReadMemory: true));
        adapter.Dispose();
    }

    [Fact]
    public void Cancel_StopsARunningWrite()
    {
        using var s = new StandIn();
        var (adapter, _, flasher) = s.Connect();
        using var cts = new CancellationTokenSource();
        flasher.Cancel = cts.Token;
        // The progress callback cancels as soon as the write phase starts, under either language's
        // name. The second image's banner must then never be logged.
        flasher.Progress = (phase, _) => { if (phase is "Zapis" or "Writing") cts.Cancel(); };
        flasher.EnterProgramming(StandIn.Sbl());
        Assert.ThrowsAny<OperationCanceledException>(() => flasher.WriteAll([MainImage(2), Ext()]));
        Assert.DoesNotContain(s.Log, l => l.Contains("=== image 2/2") || l.Contains("=== obraz 2/2"));
        adapter.Dispose();
    }

    /// <summary>Records what Uds broadcasts and requests, passing everything on to the adapter.</summary>
    sealed class Recording(IUdsChannel inner) : IUdsChannel
    {
        public readonly List<string> Sent = new();
        /// <summary>
        /// The short form forwards with expectLen 0, so each request goes through the one recording
        /// path.
        /// </summary>
        public byte[] Transact(ReadOnlySpan<byte> request, int timeoutMs) => Transact(request, timeoutMs, 0);
        public byte[] Transact(ReadOnlySpan<byte> request, int timeoutMs, int expectLen)
        {
            // Requests are recorded as plain hex; broadcasts get a three-digit CAN id prefix.
            Sent.Add(Hex.S(request));
            return inner.Transact(request, timeoutMs, expectLen);
        }
        public byte[] Receive(int timeoutMs) => inner.Receive(timeoutMs);
        public int MaxRequest => inner.MaxRequest;
        public void Broadcast(uint id, ReadOnlySpan<byte> data)
        {
            Sent.Add($"{id:X3}:{Hex.S(data)}");
            inner.Broadcast(id, data);
        }
    }

    [Fact]
    public void QuietBus_TicksOnTheClockAndEnds()
    {
        using var s = new StandIn();
        var (adapter, _, _) = s.Connect();
        var rec = new Recording(adapter);
        long now = 0;
        // A settable clock lets the test pick the time; keep-alives fall due every 1000 ms.
        var uds = new Uds(rec) { Clock = () => now, QuietIntervalMs = 1000 };
        // QuietBus broadcasts 10 83 and 28 81 01: extended session, then communication control 01
        // for normal messages. Both carry the reply-suppress bit 0x80 after a single-frame length
        // byte.
        uds.QuietBus();
        Assert.True(uds.BusQuiet);
        // At 0 and 999 ms no keep-alive is due, so nothing more is sent.
        uds.QuietTick(false);
        now = 999;
        uds.QuietTick(false);
        Assert.Equal(["7DF:021083", "7DF:03288101"], rec.Sent);
        // At 1000 ms the due tester-present 3E 80 goes out before the 10 02 request, and
        // QuietTick(true) sends another without waiting.
        now = 1000;
        uds.StartDiagnosticSession(2);
        uds.QuietTick(true);
        Assert.Equal(["7DF:023E80", "1002", "7DF:023E80"], rec.Sent[2..]);
        // EndQuiet broadcasts 28 80 01, re-enabling communication; with wake it then returns to
        // the default session with 10 81.
        uds.EndQuiet();
        Assert.False(uds.BusQuiet);
        Assert.Equal("7DF:03288001", rec.Sent[^1]);
        uds.QuietBus();
        uds.EndQuiet(wake: true);
        Assert.Equal(["7DF:03288001", "7DF:021081"], rec.Sent[^2..]);
        adapter.Dispose();
    }

    [Fact]
    public void Flasher_OnQuietBus_ErasesPerSectorAndPingsUntilWake()
    {
        using var s = new StandIn();
        var (adapter, _, _) = s.Connect();
        var rec = new Recording(adapter);
        // A 100 ms keep-alive interval inside a 300 ms wake delay makes tester-present frames fall
        // in the wait after reset.
        var uds = new Uds(rec) { QuietIntervalMs = 100 };
        var flasher = new Flasher(uds) { QuietBus = true, WakeDelayMs = 300 };
        flasher.EnterProgramming(StandIn.Sbl());
        Assert.Equal("7DF:021083", rec.Sent[0]);
        flasher.WriteVbf(MainImage(5));
        // The 0x4000-byte erase range is sent as four RoutineControl FF00 erases with 4-byte
        // address and length, one per 0x1000 sector.
        Assert.Equal(4, rec.Sent.Count(x => x.StartsWith("3101FF0044")));
        rec.Sent.Clear();
        // Reset sends ECU reset 11 01 first, keep-alives during the wake delay, and ends quiet
        // mode with 28 80 01 last.
        flasher.Reset();
        Assert.Equal("1101", rec.Sent[0]);
        Assert.Contains("7DF:023E80", rec.Sent);
        Assert.Equal("7DF:03288001", rec.Sent[^1]);
        Assert.False(uds.BusQuiet);
        adapter.Dispose();
    }

    [Fact]
    public void RawCan_IsoTpCarriesMultiFrameBothWays()
    {
        using var s = new StandIn();
        // The link is opened directly, without ElmUds, so UDS travels over the raw CAN bus and
        // IsoTpChannel.
        var link = FtdiLink.OpenBest(s.Port, 115200);
        // A receive filter left in the adapter is replaced by Init's own.
        link.Command("AT CRA 7E8", 1000);
        var bus = new ElmCanBus(link);
        bus.Init();
        var uds = new Uds(new IsoTpChannel(bus));
        uds.StartDiagnosticSession(2);
        uds.SecurityAccess();
        // 100 bytes exceed one CAN frame, so the download and both reads are segmented by ISO-TP
        // in each direction.
        var data = StandIn.Pattern(100, 4);
        uds.Download(0x40000100, data);
        Assert.Equal(data, uds.Upload(0x40000100, 100));
        Assert.Equal(data[..40], uds.ReadMemoryByAddress(0x40000100, 40));
    }
}
