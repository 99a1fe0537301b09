namespace IpcFlash.Core;

/// <summary>ISO 15765-2 transport over a raw CAN bus: single, first, consecutive and flow-control frames.</summary>
public sealed class IsoTp
{
    private readonly ICanBus _bus;
    private readonly uint _txId, _rxId;
    private readonly Action<string>? _log;

    /// <summary>Longest wait for one frame of the peer.</summary>
    public int TimeoutMs { get; set; } = 1000;

    public IsoTp(ICanBus bus, uint txId, uint rxId, Action<string>? log)
    {
        _bus = bus; _txId = txId; _rxId = rxId; _log = log;
        // The bus is given the reply id; Next still drops frames of any other id.
        _bus.RxId = rxId;
    }

    public void Send(ReadOnlySpan<byte> data)
    {
        if (data.Length <= 7)
        {
            _bus.Send(new CanFrame(_txId, [(byte)data.Length, .. data]));
            return;
        }
        if (data.Length > 4095) throw new UdsException(Lang.L($"ISO-TP: wiadomość {data.Length} B > 4095 B", $"ISO-TP: message {data.Length} B > 4095 B"));
        // The 12-bit length fills the low nibble of the first byte and all of the second. 100
        // bytes start as 10 64 plus 6 data bytes, which leaves 14 consecutive frames.
        _bus.Send(new CanFrame(_txId, [(byte)(0x10 | data.Length >> 8), (byte)data.Length, .. data[..6]]));
        int pos = 6, sn = 1, block = 0, stMin = 0, left = 0;
        while (pos < data.Length)
        {
            if (left == 0)
            {
                (block, stMin) = FlowControl();
                // A block size of 0 lets the rest go out without another flow control.
                left = block == 0 ? int.MaxValue : block;
            }
            int n = Math.Min(7, data.Length - pos);
            // The sequence number counts 1..15, then wraps to 0.
            _bus.Send(new CanFrame(_txId, [(byte)(0x20 | sn & 0x0F), .. data.Slice(pos, n)]));
            pos += n; sn++; left--;
            // STmin up to 0x7F is in milliseconds; 0xF1..0xF9 (100-900 µs) round up to 1 ms.
            if (stMin > 0 && pos < data.Length) Thread.Sleep(stMin <= 0x7F ? stMin : 1);
        }
    }

    private (int Block, int StMin) FlowControl()
    {
        while (true)
        {
            var f = Next();
            switch (f[0])
            {
                case 0x30: return (f.Length > 1 ? f[1] : 0, f.Length > 2 ? f[2] : 0);
                // Wait: the peer sends another flow control. Each read has its own timeout.
                case 0x31: continue;
                case 0x32: throw new UdsException(Lang.L("ISO-TP: odbiorca zgłosił przepełnienie", "ISO-TP: receiver reported overflow"));
                default: _log?.Invoke($"ISO-TP: {Hex.S(f)} zamiast FC / instead of FC"); continue;
            }
        }
    }

    public byte[] Receive()
    {
        while (true)
        {
            var f = Next();
            int pci = f[0] & 0xF0;
            if (pci == 0x00) return f[1..Math.Min(f.Length, 1 + (f[0] & 0x0F))];
            // Stray consecutive or flow-control frames outside a message are skipped.
            if (pci != 0x10) continue;
            int total = (f[0] & 0x0F) << 8 | f[1];
            var msg = new List<byte>(f[2..]);
            // Block size 0 and STmin 0 ask the peer to send every consecutive frame without pause.
            _bus.Send(new CanFrame(_txId, [0x30, 0x00, 0x00]));
            for (int sn = 1; msg.Count < total; sn++)
            {
                var c = Next();
                if (c[0] != (0x20 | sn & 0x0F))
                    throw new UdsException(Lang.L($"ISO-TP: sekwencja CF {c[0]:X2}, oczekiwano 2{sn & 0x0F:X}", $"ISO-TP: CF sequence {c[0]:X2}, expected 2{sn & 0x0F:X}"));
                msg.AddRange(c[1..]);
            }
            // The last frame may carry padding, so the message is cut to the announced length.
            return msg.Take(total).ToArray();
        }
    }

    private byte[] Next()
    {
        long end = Environment.TickCount64 + TimeoutMs;
        while (true)
        {
            // The wait passed to the bus stays positive even after the deadline. Frames of other
            // ids and empty frames do not extend it.
            if (_bus.Receive(Math.Max(1, (int)(end - Environment.TickCount64))) is { } f && f.Id == _rxId && f.Data.Length > 0) return f.Data;
            if (Environment.TickCount64 >= end) throw new UdsException(Lang.L("ISO-TP: brak ramki", "ISO-TP: no frame"));
            Thread.Sleep(1);
        }
    }
}
