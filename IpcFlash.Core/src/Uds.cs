namespace IpcFlash.Core;

public sealed partial class UdsNegativeResponse
{
    public UdsNegativeResponse(byte service, byte nrc)
        : base(Lang.L($"odpowiedź negatywna na usługę 0x{service:X2}: NRC 0x{nrc:X2}{Name(nrc)}",
                      $"negative response to service 0x{service:X2}: NRC 0x{nrc:X2}{Name(nrc)}"))
    {
        Service = service;
        Nrc = nrc;
    }
}

/// <summary>UDS client of the cluster: sessions, security access, download/upload, routines, reset and the quiet bus.</summary>
public sealed class Uds
{
    /// <summary>Five secret bytes of the 24-bit LFSR seed/key scheme. The real cluster's secret is not known here:
    /// these are placeholder bytes, and a cluster with another secret refuses the key (NRC 0x35).</summary>
    public static readonly byte[] SecretKey = [0x49, 0x50, 0x43, 0x46, 0x4C];

    private const uint Functional = 0x7DF;
    private readonly IUdsChannel _ch;
    private readonly Action<string>? _log;
    private long _lastTick;

    public Uds(IUdsChannel channel, Action<string>? log = null) { _ch = channel; _log = log; }

    /// <summary>Logs each request and response (log level Uds and up).</summary>
    public bool LogTraffic { get; set; }
    public int TimeoutMs { get; set; } = 2000;
    /// <summary>Longest wait for the final reply after a response-pending (7F ss 78).</summary>
    public int PendingTimeoutMs { get; set; } = 120_000;
    /// <summary>Milliseconds; settable so tests can drive time.</summary>
    public Func<long> Clock { get; set; } = () => Environment.TickCount64;
    public bool BusQuiet { get; private set; }
    /// <summary>Tester-present period while the bus is quiet.</summary>
    public int QuietIntervalMs { get; set; } = 1000;

    // ---- quiet bus (functional requests, no replies) ----

    /// <summary>Extended session and communication control "disable" for every module, so the bus stays quiet.</summary>
    public void QuietBus()
    {
        _ch.Broadcast(Functional, [0x02, 0x10, 0x83]);
        _ch.Broadcast(Functional, [0x03, 0x28, 0x81, 0x01]);
        BusQuiet = true;
        _lastTick = Clock();
    }

    /// <summary>Tester present to all modules once QuietIntervalMs has passed (or when forced).</summary>
    public void QuietTick(bool force)
    {
        if (!BusQuiet || !force && Clock() - _lastTick < QuietIntervalMs) return;
        _ch.Broadcast(Functional, [0x02, 0x3E, 0x80]);
        _lastTick = Clock();
    }

    /// <summary>Communication back on; with <paramref name="wake"/> the modules also return to the default session.</summary>
    public void EndQuiet(bool wake = false)
    {
        if (!BusQuiet) return;
        _ch.Broadcast(Functional, [0x03, 0x28, 0x80, 0x01]);
        if (wake) _ch.Broadcast(Functional, [0x02, 0x10, 0x81]);
        BusQuiet = false;
    }

    // ---- requests ----

    private byte[] Request(byte[] req, int expectLen = 0, int timeoutMs = 0)
    {
        QuietTick(false);
        if (LogTraffic) _log?.Invoke("UDS > " + Short(req));
        var r = _ch.Transact(req, timeoutMs > 0 ? timeoutMs : TimeoutMs, expectLen);
        while (r.Length >= 3 && r[0] == 0x7F && r[1] == req[0] && r[2] == 0x78)
        {
            if (LogTraffic) _log?.Invoke("UDS < " + Short(r) + Lang.L(" (czekam)", " (pending)"));
            r = _ch.Receive(PendingTimeoutMs);
        }
        if (LogTraffic) _log?.Invoke("UDS < " + Short(r));
        if (r.Length >= 3 && r[0] == 0x7F && r[1] == req[0]) throw new UdsNegativeResponse(r[1], r[2]);
        if (r.Length == 0 || r[0] != (byte)(req[0] + 0x40))
            throw new UdsException(Lang.L($"nieoczekiwana odpowiedź na 0x{req[0]:X2}: {Short(r)}", $"unexpected response to 0x{req[0]:X2}: {Short(r)}"));
        return r;
    }

    private static string Short(byte[] b) => b.Length <= 24 ? Hex.S(b) : Hex.S(b.AsSpan(0, 24)) + $"…({b.Length} B)";

    private static byte[] Be32(uint v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    public void StartDiagnosticSession(byte session) => Request([0x10, session]);

    /// <summary>Keeps sending 10 02 until the bootloader answers, the time runs out (false) or the token is cancelled.</summary>
    public bool CatchProgrammingSession(int maxMs, Action<int> attempt, CancellationToken cancel)
    {
        long end = Clock() + maxMs;
        for (int i = 0; Clock() < end; i++)
        {
            cancel.ThrowIfCancellationRequested();
            attempt(i);
            try
            {
                Request([0x10, 0x02], timeoutMs: 100);
                return true;
            }
            catch (UdsException) { }
        }
        return false;
    }

    public void SecurityAccess()
    {
        var seed = Request([0x27, 0x01])[2..];
        if (seed.Length < 3) throw new UdsException(Lang.L("security access: za krótkie ziarno", "security access: seed too short"));
        // A zero seed means the ECU is already unlocked.
        if (seed.All(b => b == 0)) return;
        Request([0x27, 0x02, .. Key(seed, SecretKey)]);
    }

    /// <summary>24-bit LFSR over the three seed bytes and the five secret bytes.</summary>
    public static byte[] Key(ReadOnlySpan<byte> seed, ReadOnlySpan<byte> secret)
    {
        ulong challenge = (ulong)secret[4] << 56 | (ulong)secret[3] << 48 | (ulong)secret[2] << 40 | (ulong)secret[1] << 32
                        | (ulong)secret[0] << 24 | (ulong)seed[2] << 16 | (ulong)seed[1] << 8 | seed[0];
        uint lfsr = 0xC541A9;
        for (int i = 0; i < 64; i++)
        {
            bool bit = ((lfsr ^ (uint)(challenge >> i)) & 1) != 0;
            lfsr >>= 1;
            if (bit) lfsr = (lfsr | 0x800000) ^ 0x109028;
        }
        return [(byte)(lfsr >> 4), (byte)((lfsr >> 20 & 0x0F) | (lfsr >> 8 & 0xF0)), (byte)((lfsr << 4 & 0xF0) | (lfsr >> 16 & 0x0F))];
    }

    /// <summary>Max block length of a 74/75 reply: its length byte's high nibble says how many bytes follow.</summary>
    private static int MaxBlock(byte[] r)
    {
        int n = r[1] >> 4, v = 0;
        for (int i = 0; i < n; i++) v = v << 8 | r[2 + i];
        return v;
    }

    /// <summary>Request download, transfer in blocks (the smaller of the ECU's and the channel's limit), exit.</summary>
    public void Download(uint addr, byte[] data, Action<int>? progress = null)
    {
        int block = Math.Min(MaxBlock(Request([0x34, 0x00, 0x44, .. Be32(addr), .. Be32((uint)data.Length)])), _ch.MaxRequest) - 2;
        byte cc = 1;
        for (int pos = 0; pos < data.Length; pos += block, cc++)
        {
            int n = Math.Min(block, data.Length - pos);
            Request([0x36, cc, .. data.AsSpan(pos, n)]);
            progress?.Invoke(pos + n);
        }
        Request([0x37]);
    }

    /// <summary>Request upload, read blocks with 36 cc, exit.</summary>
    public byte[] Upload(uint addr, uint size, Action<int>? progress = null)
    {
        int block = MaxBlock(Request([0x35, 0x00, 0x44, .. Be32(addr), .. Be32(size)])) - 2;
        var data = new byte[size];
        byte cc = 1;
        for (int pos = 0; pos < size; cc++)
        {
            int n = Math.Min(block, (int)size - pos);
            var r = Request([0x36, cc], expectLen: n + 2);
            if (r.Length <= 2 || r[1] != cc || r.Length - 2 > (int)size - pos)
                throw new UdsException(Lang.L($"upload: zły blok {Short(r)}", $"upload: bad block {Short(r)}"));
            r.AsSpan(2).CopyTo(data.AsSpan(pos));
            pos += r.Length - 2;
            progress?.Invoke(pos);
        }
        Request([0x37]);
        return data;
    }

    /// <summary>Routine FF00: erase memory; the ECU answers response-pending until done.</summary>
    public void EraseMemory(uint addr, uint len)
    {
        var r = Request([0x31, 0x01, 0xFF, 0x00, 0x44, .. Be32(addr), .. Be32(len)]);
        if (r.Length > 4 && r[4] != 0) throw new UdsException(Lang.L($"kasowanie 0x{addr:X8}+0x{len:X}: status 0x{r[4]:X2}", $"erase 0x{addr:X8}+0x{len:X}: status 0x{r[4]:X2}"));
    }

    /// <summary>Routine 0301: hands control to the downloaded SBL at its call address.</summary>
    public void StartSbl(uint call) => Request([0x31, 0x01, 0x03, 0x01, .. Be32(call)]);

    public byte[] ReadMemoryByAddress(uint addr, uint len) =>
        Request([0x23, 0x24, .. Be32(addr), (byte)(len >> 8), (byte)len], expectLen: (int)len + 1)[1..];

    public void EcuReset() => Request([0x11, 0x01]);
}
