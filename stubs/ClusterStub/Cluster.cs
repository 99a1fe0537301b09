// Stand-in for the instrument cluster: its memory and UDS server behind the adapter stand-in.
// It only answers as a device would, from the bytes it is sent and the memory it holds.
namespace ClusterStub;

/// <summary>The cluster's memory and UDS server with server-side ISO-TP on ids 0x720 / 0x7DF → 0x728.</summary>
sealed class Cluster
{
    public const uint RxPhys = 0x720, RxFunc = 0x7DF, Tx = 0x728;
    const int EraseMs = 300, MaxBlock = 0x402;
    // Same placeholder secret as the program: the real cluster's secret is not known here.
    static readonly byte[] Secret = [0x49, 0x50, 0x43, 0x46, 0x4C];

    readonly (uint Start, byte[] Data, bool Flash)[] _mem;
    int _session = 1;
    bool _unlocked, _sbl;
    byte[] _seed = [];
    uint _xferAddr; int _xferLeft; byte _xferCc; bool _upload, _xfer;
    List<byte>? _rxMsg; int _rxTotal, _rxSn;
    Queue<byte[]> _pendingCf = new();

    /// <summary>Frames the cluster puts on the bus, with the time they appear.</summary>
    public readonly List<(long Due, uint Id, byte[] Data)> Bus = new();

    public Cluster(byte[] eeprom)
    {
        var main = new byte[0xFB000]; Array.Fill(main, (byte)0xFF);
        var ext = new byte[0x200000]; Array.Fill(ext, (byte)0xFF);
        _mem = [(0x5000, main, true), (0x30000000, ext, true), (0x40000000, new byte[0xC000], false), (0x60000000, eeprom, false)];
    }

    static long Now => Environment.TickCount64;

    void Put(byte[] frame, long delay = 0)
    {
        var f = new byte[8];
        frame.CopyTo(f, 0);
        long due = Now + delay;
        int i = Bus.FindLastIndex(b => b.Due <= due);
        Bus.Insert(i + 1, (due, Tx, f));
    }

    /// <summary>Sends a UDS message as ISO-TP frames; after a first frame the rest waits for flow control.</summary>
    void Reply(byte[] msg, long delay = 0)
    {
        if (msg.Length <= 7) { Put([(byte)msg.Length, .. msg], delay); return; }
        Put([(byte)(0x10 | msg.Length >> 8), (byte)msg.Length, .. msg[..6]], delay);
        _pendingCf.Clear();
        for (int p = 6, sn = 1; p < msg.Length; p += 7, sn++)
            _pendingCf.Enqueue([(byte)(0x20 | sn & 0xF), .. msg[p..Math.Min(msg.Length, p + 7)]]);
    }

    /// <summary>One CAN frame from the tester.</summary>
    public void OnFrame(uint id, byte[] f)
    {
        if ((id != RxPhys && id != RxFunc) || f.Length == 0) return;
        switch (f[0] >> 4)
        {
            case 0: Serve(f[1..Math.Min(f.Length, 1 + (f[0] & 0xF))]); break;
            case 1:
                _rxTotal = (f[0] & 0xF) << 8 | f[1];
                _rxMsg = [.. f[2..]]; _rxSn = 1;
                Put([0x30, 0x00, 0x00]);
                break;
            case 2:
                if (_rxMsg == null || (f[0] & 0xF) != (_rxSn & 0xF)) { _rxMsg = null; break; }
                _rxSn++;
                _rxMsg.AddRange(f[1..]);
                if (_rxMsg.Count >= _rxTotal) { var m = _rxMsg.Take(_rxTotal).ToArray(); _rxMsg = null; Serve(m); }
                break;
            case 3:
                // Every pending consecutive frame goes out at once here, whatever block size or
                // separation time the flow control asks for; an ISO-TP sender honours both and
                // also acts on wait and overflow flow controls, which this stub ignores.
                if (f[0] == 0x30) while (_pendingCf.Count > 0) Put(_pendingCf.Dequeue());
                break;
        }
    }

    (byte[] Data, int Off)? Find(uint addr, uint len)
    {
        foreach (var (s, d, _) in _mem)
            if (addr >= s && (ulong)addr + len <= (ulong)s + (ulong)d.Length) return (d, (int)(addr - s));
        return null;
    }

    bool IsFlash(uint addr) => _mem.Any(m => m.Flash && addr >= m.Start && addr < m.Start + m.Data.Length);

    static uint U32(byte[] m, int o) => (uint)(m[o] << 24 | m[o + 1] << 16 | m[o + 2] << 8 | m[o + 3]);

    void Serve(byte[] m)
    {
        if (m.Length == 0) return;
        byte sid = m[0];
        // The suppress-positive-response bit is honoured only for these three services here; UDS
        // defines it for every service with a sub-function, 0x11 and 0x27 among them.
        bool suppress = m.Length > 1 && (m[1] & 0x80) != 0 && sid is 0x10 or 0x3E or 0x28;
        byte[]? r = Answer(m);
        if (r != null && !(suppress && r[0] != 0x7F)) Reply(r);
    }

    byte[] Neg(byte sid, byte nrc) => [0x7F, sid, nrc];

    byte[]? Answer(byte[] m)
    {
        byte sid = m[0];
        bool memory = sid is 0x34 or 0x35 or 0x36 or 0x37 or 0x23 or 0x31;
        if (memory && _session != 2) return Neg(sid, 0x22);
        if (memory && !_unlocked) return Neg(sid, 0x33);
        switch (sid)
        {
            case 0x10:
                _session = m[1] & 0x7F;
                if (_session == 1) { _unlocked = false; _sbl = false; }
                return [0x50, (byte)_session, 0x00, 0x19, 0x01, 0xF4];
            case 0x11:
                _session = 1; _unlocked = false; _sbl = false; _xfer = false;
                return [0x51, 0x01];
            case 0x27 when m.Length >= 2 && m[1] == 0x01:
                if (_session == 1) return Neg(sid, 0x22);
                _seed = _unlocked ? [0, 0, 0] : [(byte)Random.Shared.Next(1, 256), (byte)Random.Shared.Next(256), (byte)Random.Shared.Next(256)];
                return [0x67, 0x01, .. _seed];
            case 0x27 when m.Length >= 5 && m[1] == 0x02:
                if (_seed.Length == 0) return Neg(sid, 0x24);
                bool ok = m.AsSpan(2, 3).SequenceEqual(ExpectedKey(_seed));
                _seed = [];
                if (!ok) return Neg(sid, 0x35);
                _unlocked = true;
                return [0x67, 0x02];
            case 0x3E: return [0x7E, 0x00];
            case 0x28: return [0x68, m[1]];
            case 0x34 or 0x35 when m.Length >= 11:
            {
                uint a = U32(m, 3), n = U32(m, 7);
                if (Find(a, n) == null) return Neg(sid, 0x31);
                (_xferAddr, _xferLeft, _xferCc, _upload, _xfer) = (a, (int)n, 1, sid == 0x35, true);
                return [(byte)(sid + 0x40), 0x20, MaxBlock >> 8, MaxBlock & 0xFF];
            }
            case 0x36 when m.Length >= 2:
            {
                if (!_xfer || _xferLeft == 0) return Neg(sid, 0x24);
                if (m[1] != _xferCc) return Neg(sid, 0x73);
                var (d, o) = Find(_xferAddr, 1)!.Value;
                int n = _upload ? Math.Min(MaxBlock - 2, _xferLeft) : m.Length - 2;
                if (n > _xferLeft) return Neg(sid, 0x71);
                byte[] r = [0x76, m[1]];
                if (_upload) r = [.. r, .. d.AsSpan(o, n)];
                else if (IsFlash(_xferAddr)) for (int i = 0; i < n; i++) d[o + i] &= m[2 + i];   // flash only clears bits
                else m.AsSpan(2).CopyTo(d.AsSpan(o));
                _xferAddr += (uint)n; _xferLeft -= n; _xferCc++;
                return r;
            }
            case 0x37:
                if (!_xfer) return Neg(sid, 0x24);
                _xfer = false;
                return [0x77];
            case 0x23 when m.Length >= 8:
            {
                uint a = U32(m, 2), n = (uint)(m[6] << 8 | m[7]);
                return Find(a, n) is var (d, o) ? [0x63, .. d.AsSpan(o, (int)n)] : Neg(sid, 0x31);
            }
            case 0x31 when m.Length >= 13 && m[1] == 0x01 && m[2] == 0xFF && m[3] == 0x00:
            {
                if (!_sbl) return Neg(sid, 0x22);
                uint a = U32(m, 5), n = U32(m, 9);
                if (!IsFlash(a) || Find(a, n) is not var (d, o)) return Neg(sid, 0x31);
                d.AsSpan(o, (int)n).Fill(0xFF);
                Reply(Neg(sid, 0x78));
                Reply([0x71, 0x01, 0xFF, 0x00, 0x00], EraseMs);
                return null;
            }
            case 0x31 when m.Length >= 8 && m[1] == 0x01 && m[2] == 0x03 && m[3] == 0x01:
                if (Find(U32(m, 4), 1) is not { } ram || _mem[2].Data != ram.Data) return Neg(sid, 0x31);
                _sbl = true;
                return [0x71, 0x01, 0x03, 0x01, 0x00];
            default:
                return Neg(sid, 0x11);
        }
    }

    /// <summary>The cluster's side of the seed/key check: a 24-bit shift register fed with the seed, then the secret.</summary>
    static byte[] ExpectedKey(byte[] seed)
    {
        byte[] input = [seed[0], seed[1], seed[2], .. Secret];
        uint reg = 0xC541A9;
        foreach (byte b in input)
            for (int k = 0; k < 8; k++)
            {
                uint feed = (reg ^ (uint)(b >> k)) & 1;
                reg = (reg >> 1) | feed << 23;
                if (feed == 1) reg ^= 0x109028;
            }
        return [(byte)(reg >> 4), (byte)(reg >> 20 & 0x0F | reg >> 8 & 0xF0), (byte)(reg << 4 & 0xF0 | reg >> 16 & 0x0F)];
    }
}
