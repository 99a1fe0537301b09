/*
 * Drives an ELM327/STN-style adapter over a serial link as a raw CAN bus. Init resets and
 * identifies the adapter and sets it up for unformatted frames with headers shown. Send transmits
 * one frame as hex and parses the adapter's reply lines into frames, and Receive hands those
 * frames out from a queue. Frames enter the queue only during Send, and only when their id matches
 * RxId.
 */
using System.IO.Ports;

namespace IpcFlash.Core;

public sealed class ElmCanBus : ICanBus
{
    private readonly ISerialLink _link;
    private readonly Action<string>? _log;
    private readonly Queue<CanFrame> _rx = new();
    /// <summary>
    /// Last id sent with AT SH. All ones means none has been sent, so the next Send always sets the
    /// header.
    /// </summary>
    private uint _header = 0xFFFFFFFF;
    private uint _rxId = 0x728;
    public int DefaultTimeoutMs { get; set; } = 1000;
    public string AdapterId { get; private set; } = "?";

    public ElmCanBus(ISerialLink link, Action<string>? log = null) { _link = link; _log = log; }

    public uint RxId
    {
        get => _rxId;
        // AT CRA is sent only when the id changes, which keeps the adapter's filter and _rxId in
        // step.
        set { if (_rxId != value) { _rxId = value; _link.Command($"AT CRA {value:X3}", DefaultTimeoutMs); } }
    }

    private string At(string cmd)
    {
        var r = _link.Command(cmd, DefaultTimeoutMs);
        _log?.Invoke(cmd + " -> " + r);
        return r;
    }

    public void Init()
    {
        if (!_link.IsOpen) _link.Open();
        // Tries up to three warm starts until the adapter answers with something. The last reply
        // is kept as a fallback banner for identification.
        string warm = ""; for (int t = 0; t < 3 && warm.Length == 0; t++) warm = At("AT WS");
        // Spaces and headers on make each reply line start with a three-digit id followed by
        // space-separated bytes, which is the shape Parse expects.
        At("AT E0"); At("AT L0"); At("AT S1"); At("AT H1");
        AdapterId = At("AT I");
        if (!LooksLikeAdapter(AdapterId) && !LooksLikeAdapter(warm))
            throw new UdsException(Lang.L($"Brak adaptera ELM327/STN (AT I = '{AdapterId}', baner = '{warm}')",
                $"No ELM327/STN adapter (AT I = '{AdapterId}', banner = '{warm}')"));
        if (!LooksLikeAdapter(AdapterId)) AdapterId = warm;
        At("STP53"); At("AT CAF0"); At("AT AL"); At("AT ST 20");
        // The warm start cleared the adapter's filter, so the cached id is reset and AT CRA is sent.
        _rxId = 0xFFFFFFFF;
        RxId = 0x728;
        _header = 0xFFFFFFFF;
    }

    private static bool LooksLikeAdapter(string s) =>
        s.Contains("ELM327", StringComparison.OrdinalIgnoreCase)
        || s.Contains("STN", StringComparison.OrdinalIgnoreCase)
        || s.Contains("OBD", StringComparison.OrdinalIgnoreCase);

    public void Send(CanFrame frame)
    {
        if (frame.Id != _header)
        {
            At($"AT SH {frame.Id:X3}");
            _header = frame.Id;
        }
        var data = new byte[8];
        // Data is zero-padded to 8 bytes and any bytes beyond 8 are dropped. For example, 02 10 03
        // goes out as 0210030000000000.
        Array.Copy(frame.Data, data, Math.Min(8, frame.Data.Length));
        string resp = _link.Command(Convert.ToHexString(data), DefaultTimeoutMs);
        _log?.Invoke($"TX {frame.Id:X3} {Convert.ToHexString(data)} -> {resp.Replace('\n', '|')}");
        foreach (var line in resp.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Adapter status lines are skipped instead of being parsed as frames.
            if (line == "OK" || line == "BUFFER FULL" || line == "CAN ERROR" || line == "NO DATA" || line == "?") continue;
            if (line.StartsWith("SEARCHING")) continue;
            var f = Parse(line);
            if (f is { Id: var id } && id == _rxId) _rx.Enqueue(f.Value);
        }
    }

    /// <summary>
    /// Does not wait: timeoutMs is not used, and null is returned as soon as the queue is empty.
    /// </summary>
    public CanFrame? Receive(int timeoutMs) => _rx.Count > 0 ? _rx.Dequeue() : null;

    public void Flush()
    {
        _rx.Clear();
        _link.Command("", 60);
        _rx.Clear();
    }

    private static CanFrame? Parse(string line)
    {
        var p = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // Only lines whose first token has exactly three characters count as frames. Any token
        // that is not hex makes the whole line null.
        if (p.Length < 2 || p[0].Length != 3) return null;
        try
        {
            uint id = Convert.ToUInt32(p[0], 16);
            return new CanFrame(id, p.Skip(1).Select(x => Convert.ToByte(x, 16)).ToArray());
        }
        catch { return null; }
    }
}
