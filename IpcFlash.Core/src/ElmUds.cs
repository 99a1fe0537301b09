/*
 * Runs UDS requests through an ELM327 or STN adapter over a serial link, letting the adapter send
 * the request while the reply lines are parsed and reassembled here. Init finds the adapter's
 * current baud rate, resets and identifies it, and detects STN firmware. On STN this raises
 * MaxRequest and may raise the link speed; Init then sets the receive filter and flow control.
 * Transact sends a request and returns the last non-pending response, Receive listens with AT MA
 * for a late response, and Broadcast sends one frame with no reply expected.
 */
using System.IO.Ports;

namespace IpcFlash.Core;

// ELM327 / STN1xxx jako kanał UDS: adapter robi CAN i reassembly ISO-TP, tu tylko żądanie UDS i wynik.
// Długość jednego żądania jest ograniczona (28 B na standardowym ELM, 1024 B przez STPX).
public sealed class ElmUds : IUdsChannel, IDisposable
{
    public const int ElmLineMax = 28, StpxMax = 1024;

    private readonly ISerialLink _link;
    private readonly Action<string>? _log;
    /// <summary>
    /// Link baud rate when Init started. It is used to report a changed rate and as the fallback if
    /// no rate answers.
    /// </summary>
    private int _openBaud;

    public bool IsStn { get; private set; }
    public bool Trace { get; set; }
    public int LinkBaud => _link.Baud;
    public int MaxRequest => IsStn ? StpxMax : ElmLineMax;
    // stan adaptera, żeby nie powtarzać komend AT
    private int _caf = -1;
    /// <summary>
    /// All ones means no header has been sent yet, so the next Header call always sends AT SH.
    /// </summary>
    private uint _hdr = 0xFFFFFFFF;
    /// <summary>
    /// STI reply saved by Init. Verify compares later STI replies against it to catch garbled reads
    /// after a speed change.
    /// </summary>
    private string _sti = "";

    public string AdapterId { get; private set; } = "?";
    public int DefaultTimeoutMs { get; set; } = 1500;
    public int MaxBaud { get; set; } = 2_000_000;
    public bool Verbose { get; set; } = true;

    public ElmUds(ISerialLink link, Action<string>? log = null) { _link = link; _log = log; }

    private string At(string c, int timeoutMs = 0)
    {
        var r = _link.Command(c, timeoutMs > 0 ? timeoutMs : DefaultTimeoutMs);
        if (Trace) _log?.Invoke(c + " -> " + r.Replace('\n', '|'));
        return r;
    }

    private static bool IsElm(string s) => s.Contains("ELM", StringComparison.OrdinalIgnoreCase) || s.Contains("STN", StringComparison.OrdinalIgnoreCase);

    public void Init()
    {
        if (!_link.IsOpen) _link.Open();
        _log?.Invoke(Lang.L("łącze: " + _link.Describe, "link: " + _link.Describe));
        _openBaud = _link.Baud;
        FindAdapterBaud();
        At("AT WS"); At("AT E0"); At("AT L0"); At("AT S1"); At("AT H1");
        AdapterId = At("AT I");
        if (!IsElm(AdapterId)) throw new UdsException(Lang.L($"Brak adaptera ELM327/STN (AT I='{AdapterId}')", $"No ELM327/STN adapter (AT I='{AdapterId}')"));
        _sti = _link.Command("STI", DefaultTimeoutMs);
        IsStn = _sti.StartsWith("STN", StringComparison.OrdinalIgnoreCase);
        if (IsStn)
        {
            string stdi = _link.Command("STDI", DefaultTimeoutMs);
            AdapterId = $"{stdi} ({_sti}, {AdapterId})";
            // Speed is raised only on STN adapters, and only when MaxBaud is above the current
            // rate.
            if (MaxBaud > _link.Baud) RaiseBaud();
        }
        At("STP53"); At("AT AL"); At("AT ST FF"); At("AT CSM0");
        At("AT CRA 728");
        if (IsStn) At("STCFCPA 720,728");
        At("AT FCSH 720"); At("AT FCSD 30 00 00"); At("AT FCSM 1");
        // Resets the caches so the next Caf and Header calls send their AT commands instead of
        // trusting state from before this Init.
        _caf = -1; _hdr = 0xFFFFFFFF;
        _log?.Invoke(Lang.L($"adapter {AdapterId}, łącze {_link.Baud} baud, maks. żądanie {MaxRequest} B",
            $"adapter {AdapterId}, link {_link.Baud} baud, max request {MaxRequest} B"));
    }

    // najpierw prędkość z portu — przy ponownym podłączeniu łącze mogło zostać na podwyższonym baudzie
    private void FindAdapterBaud()
    {
        foreach (int rate in new[] { _link.Baud, 115200, 2_000_000, 1_000_000, 3_000_000, 500_000, 230_400, 38_400 }.Distinct())
        {
            _link.SetBaud(rate);
            for (int pass = 0; pass < 2; pass++)
            {
                _link.Purge();
                _link.Write("\r");
                _link.ReadUntil(">", 120);
                if (IsElm(_link.Command("AT I", 300)))
                {
                    if (rate != _openBaud) _log?.Invoke(Lang.L($"adapter znaleziony przy {rate} baud", $"adapter found at {rate} baud"));
                    return;
                }
            }
        }
        // No rate answered, so the port goes back to its opening rate and Init continues at that
        // rate.
        _link.SetBaud(_openBaud);
    }

    private bool SwitchBaud(int rate)
    {
        int old = _link.Baud;
        _link.Purge();
        // The request is sent at the old rate, and the adapter must reply OK before the port
        // itself switches.
        _link.Write($"STBR {rate}\r");
        var r = _link.ReadUntil("\r", 400);
        if (!r.Contains("OK"))
        {
            _log?.Invoke($"STBR {rate} -> {r.Trim()}");
            return false;
        }
        _link.SetBaud(rate);
        _link.ReadUntil("\r", 250);     // echo STBR
        _link.Purge();
        _link.Write("\r");
        // At the new rate, a carriage return must yield OK and Verify must pass. Otherwise the
        // port returns to the old rate and a carriage return is sent until a prompt appears.
        if (_link.ReadUntil(">", 400).Contains("OK") && Verify()) return true;
        _log?.Invoke(Lang.L($"{rate} baud niestabilne, powrót do {old}", $"{rate} baud unstable, falling back to {old}"));
        _link.SetBaud(old);
        Thread.Sleep(600);
        _link.Purge();
        _link.Write("\r");
        _link.ReadUntil(">", 200);
        return false;
    }

    // kilka odczytów STI bez przekłamania + pełny, czytelny wydruk AT PPS
    private bool Verify()
    {
        for (int i = 0; i < 5; i++)
            if (_link.Command("STI", 300) != _sti) return false;
        var pps = _link.Command("AT PPS", 500);
        // Requires an AT PPS listing over 300 characters in which every non-empty line contains a
        // colon, so garbled output fails the check.
        return pps.Length > 300 && pps.Split('\n').All(l => l.Length == 0 || l.Contains(':'));
    }

    private void RaiseBaud()
    {
        At("STBRT 300");
        // Rates are tried from fastest to slowest within MaxBaud, and the first that passes
        // SwitchBaud is kept. With the default MaxBaud of 2000000 the order is 2000000, 1000000,
        // 500000.
        foreach (int rate in new[] { 3_000_000, 2_000_000, 1_000_000, 500_000 }.Where(r => r <= MaxBaud))
            if (SwitchBaud(rate))
            {
                _log?.Invoke(Lang.L($"łącze podniesione do {rate} baud", $"link raised to {rate} baud"));
                return;
            }
        _log?.Invoke(Lang.L($"nie udało się podnieść prędkości łącza, zostaje {_link.Baud} baud",
            $"could not raise the link speed, staying at {_link.Baud} baud"));
    }

    /// <summary>
    /// Both helpers send their AT command only when the value differs from the cached one.
    /// </summary>
    private void Caf(int c) { if (_caf != c) { At($"AT CAF{c}"); _caf = c; } }
    private void Header(uint id) { if (_hdr != id) { At($"AT SH {id:X3}"); _hdr = id; } }

    public void Broadcast(uint id, ReadOnlySpan<byte> data)
    {
        Caf(0);
        var d = new byte[8];
        data[..Math.Min(8, data.Length)].CopyTo(d);
        // On STN, r:0 in STPX asks for no reply frames. On a plain ELM, AT R0 turns responses off
        // for this one line and AT R1 turns them back on.
        if (IsStn) _link.Command($"STPX h:{id:X3}, d:{Convert.ToHexString(d)}, r:0", DefaultTimeoutMs);
        else
        {
            Header(id);
            At("AT R0");
            _link.Command(Convert.ToHexString(d), DefaultTimeoutMs);
            At("AT R1");
        }
    }

    /// <summary>
    /// For len above 7 this equals 1 + len / 7. For example, len 20 gives 1 + 20 / 7 = 3 frames.
    /// </summary>
    public static int FramesFor(int len) => len <= 7 ? 1 : 1 + (len - 6 + 6) / 7;

    public byte[] Transact(ReadOnlySpan<byte> request, int timeoutMs) => Transact(request, timeoutMs, 0);

    // STN: STPX z nagłówkiem, limitem czasu i (gdy znana) liczbą oczekiwanych ramek
    // standard: AT SH + hex
    public byte[] Transact(ReadOnlySpan<byte> request, int timeoutMs, int expectLen)
    {
        Caf(1);
        string hex = Convert.ToHexString(request);
        string reply;
        if (IsStn)
        {
            if (request.Length > StpxMax) throw new UdsException(Lang.L($"żądanie {request.Length} B > limit adaptera {StpxMax} B",
                $"request {request.Length} B > adapter limit {StpxMax} B"));
            // The timeout is clamped to 50–65000 ms. With no expected length it is cut to 200 ms;
            // above 99 frames it is cut to 80 ms and no r: count is sent. For example, expectLen
            // 20 gives n = 3, so the command carries ", r:3".
            int t = Math.Clamp(timeoutMs, 50, 65000);
            int n = expectLen > 0 ? FramesFor(expectLen) : 0;
            string rpart = n > 0 && n <= 99 ? $", r:{n}" : "";
            if (n == 0) t = Math.Min(t, 200);
            else if (n > 99) t = Math.Min(t, 80);
            // Requests up to 40 bytes go in one STPX line. The serial timeout is longer than t, so
            // the adapter's own timeout ends first.
            if (request.Length <= 40)
                reply = _link.Command($"STPX h:720, t:{t}{rpart}, d:{hex}", t + 1000);
            else
            {
                // dłuższe żądanie: najpierw STPX z długością, po zgłoszeniu DATA same dane
                _link.Purge();
                _link.Write($"STPX h:720, t:{t}{rpart}, l:{request.Length}\r");
                string k = _link.ReadUntil("DATA", 500, report: true);
                if (!k.Contains("DATA")) throw new UdsException(Lang.L($"STPX: adapter nie poprosił o dane ({k.Trim()})",
                    $"STPX: adapter did not ask for the data ({k.Trim()})"));
                _link.Write(hex + "\r");
                reply = ISerialLink.Clean(_link.ReadUntil(">", t + 1500));
            }
        }
        else
        {
            if (request.Length > ElmLineMax) throw new UdsException(Lang.L($"żądanie {request.Length} B > limit linii ELM {ElmLineMax} B",
                $"request {request.Length} B > ELM line limit {ElmLineMax} B"));
            Header(0x720);
            reply = _link.Command(hex, timeoutMs);
        }
        if (Verbose && Trace) _log?.Invoke("   adapter: " + (hex.Length > 64 ? hex[..64] + $"…({request.Length} B)" : hex) + "  <= " + Short(reply));
        return Reassemble(reply, timeoutMs);
    }

    private static string Short(string r)
    {
        r = r.Replace('\n', '|');
        return r.Length <= 120 ? r : r[..120] + "…";
    }

    // nasłuch AT MA: odpowiedzi 7F xx 78 (responsePending) są liczone, pierwsza inna odpowiedź kończy czekanie
    public byte[] Receive(int timeoutMs)
    {
        _link.Purge();
        _link.Write("AT MA\r");
        long end = Environment.TickCount64 + timeoutMs;
        byte[]? final = null;
        int pend = 0;
        long t0 = Environment.TickCount64;
        while (Environment.TickCount64 < end && final == null)
        {
            // Each read waits for the remaining time, but at least 1 ms.
            var raw = _link.ReadUntil("\r", (int)Math.Max(1, end - Environment.TickCount64));
            foreach (var f in Frames(raw))
            {
                // Only single frames (PCI high nibble 0) are considered. The low nibble gives the
                // length, clamped to the bytes actually present.
                if ((f[0] & 0xF0) != 0x00) continue;
                int n = Math.Min(f[0] & 0x0F, f.Length - 1);
                var msg = f[1..(1 + n)];
                // A 7F xx 78 response is counted and listening continues; any other single frame
                // ends the wait.
                if (msg.Length >= 3 && msg[0] == 0x7F && msg[2] == 0x78) pend++;
                else final = msg;
            }
        }
        // A carriage return stops the AT MA monitor, and the prompt is awaited before the link is
        // used again.
        _link.Write("\r");
        _link.ReadUntil(">", 500);
        _log?.Invoke(Lang.L($"   (czekano {(Environment.TickCount64 - t0) / 1000.0:F1} s, kolejne responsePending: {pend}) <= {(final == null ? "nic" : Hex.S(final))}",
            $"   (waited {(Environment.TickCount64 - t0) / 1000.0:F1} s, further responsePending: {pend}) <= {(final == null ? "nothing" : Hex.S(final))}"));
        return final ?? throw new UdsException(Lang.L("brak odpowiedzi (po responsePending)", "no response (after responsePending)"));
    }

    // pojedyncza / First Frame + Consecutive z filtrowaniem 7F xx 78 między kontynuacjami
    private byte[] Reassemble(string reply, int timeoutMs)
    {
        var frames = Frames(reply);
        if (frames.Count == 0) throw new UdsException(Lang.L("brak odpowiedzi", "no response") + (reply.Length > 0 ? $" ({Short(reply)})" : ""));
        byte[]? last = null;
        // A pending response is kept only while nothing else has been seen, and any other message
        // replaces it. For example, 7F 36 78 followed by 76 01 returns 76 01.
        void Add(byte[] msg)
        {
            if (msg.Length >= 3 && msg[0] == 0x7F && msg[2] == 0x78)
            {
                if (last == null) last = msg;
            }
            else last = msg;
        }
        int i = 0;
        while (i < frames.Count)
        {
            var f = frames[i];
            int pci = f[0] & 0xF0;
            if (pci == 0x00)
            {
                Add(f[1..Math.Min(f.Length, 1 + (f[0] & 0x0F))]);
                i++;
            }
            else if (pci == 0x10)
            {
                // The first-frame length is 12 bits: the low nibble of byte 0 plus byte 1. For
                // example, 10 14 means 20 bytes.
                int total = ((f[0] & 0x0F) << 8) | f[1];
                var msg = new List<byte>(f[2..]);
                i++;
                int sn = 1;
                // Consecutive frames must follow directly, with sequence numbers 1, 2, … wrapping
                // at 16. A frame of another type stops collection, and the length check below then
                // throws.
                while (msg.Count < total && i < frames.Count && (frames[i][0] & 0xF0) == 0x20)
                {
                    if ((frames[i][0] & 0x0F) != (sn & 0x0F)) throw new UdsException(Lang.L($"ISO-TP: sekwencja CF {frames[i][0]:X2}, oczekiwano 2{sn & 0x0F:X}",
                        $"ISO-TP: CF sequence {frames[i][0]:X2}, expected 2{sn & 0x0F:X}"));
                    msg.AddRange(frames[i][1..]);
                    i++;
                    sn++;
                }
                if (msg.Count < total) throw new UdsException(Lang.L($"ISO-TP: niekompletna wiadomość {msg.Count}/{total} B",
                    $"ISO-TP: incomplete message {msg.Count}/{total} B"));
                Add(msg.Take(total).ToArray());
            }
            else i++;
        }
        return last ?? throw new UdsException(Lang.L("brak odpowiedzi", "no response"));
    }

    // linie "728 xx xx …" z adaptera → bajty ramek
    private static List<byte[]> Frames(string reply)
    {
        var outp = new List<byte[]>();
        foreach (var raw in reply.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var p = raw.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only lines from id 728 are used. Lines with any non-hex byte are dropped without
            // error.
            if (p.Length < 2 || p[0].Length != 3 || p[0] != "728") continue;
            try { outp.Add(p[1..].Select(x => Convert.ToByte(x, 16)).ToArray()); } catch { }
        }
        return outp;
    }

    public void Dispose()
    {
        try
        {
            // An STN link left above 115200 is set back to 115200 with the same STBR handshake as
            // SwitchBaud, minus Verify. Failures are ignored so that _link.Dispose still runs.
            if (_link.IsOpen && IsStn && _link.Baud != 115200)
            {
                _link.Purge();
                _link.Write("STBR 115200\r");
                if (_link.ReadUntil("\r", 300).Contains("OK"))
                {
                    _link.SetBaud(115200);
                    _link.ReadUntil("\r", 250);
                    _link.Purge();
                    _link.Write("\r");
                    _link.ReadUntil(">", 300);
                }
            }
        }
        catch { }
        _link.Dispose();
    }
}
