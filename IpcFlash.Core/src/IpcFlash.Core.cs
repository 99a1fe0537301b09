using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace IpcFlash.Core;

public static class AppInfo
{
    private static readonly Assembly Asm = typeof(AppInfo).Assembly;
    public static string Full { get; } =
        Asm.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? Asm.GetName().Version?.ToString(3) ?? "?";
    /// <summary>
    /// "1.2.3+abc" gives Version "1.2.3" and BuildDate "abc". Without '+', the whole string is
    /// used.
    /// </summary>
    public static string Version { get; } = Full.Split('+')[0];
    /// <summary>Text after the '+' of the informational version (build timestamp).
    /// Empty when the build has no implicit git version (e.g. building as a dependency).</summary>
    public static string BuildDate { get; } =
        Full.Contains('+') ? Full[(Full.IndexOf('+') + 1)..] : "";
    public static string Banner => BuildDate.Length > 0 ? $"IpcFlash {Version} ({BuildDate})" : $"IpcFlash {Version}";
}

/// <summary>
/// Record equality compares Data by reference, so two frames with equal bytes in different arrays
/// are not equal.
/// </summary>
public readonly record struct CanFrame(uint Id, byte[] Data)
{
    public override string ToString() => $"{Id:X3} {Convert.ToHexString(Data)}";
}

/// <summary>Abstraction over any CAN adapter, so above layers stay independent.</summary>
public interface ICanBus
{
    uint RxId { get; set; }
    void Send(CanFrame frame);

    /// <param name="timeoutMs">Specifies the desired timeout length in milliseconds.</param>
    CanFrame? Receive(int timeoutMs);

    /// <summary>Discards unread frames (new transaction / read after switching CAN ID). Optional.</summary>
    void Flush() { }
}

public class UdsException : Exception
{
    public UdsException(string message) : base(message) { }
}
public sealed partial class UdsNegativeResponse : UdsException
{
    public byte Service { get; }
    public byte Nrc { get; }

    /// <summary>
    /// Names begin with a space so they can be appended straight after the code. Unknown codes give
    /// an empty string.
    /// </summary>
    private static string Name(byte nrc) => nrc switch
    {
        0x11 => " (serviceNotSupported)",
        0x12 => " (subFunctionNotSupported)",
        0x22 => " (conditionsNotCorrect)",
        0x21 => " (busyRepeatRequest)",
        0x24 => " (requestSequenceError)",
        0x31 => " (requestOutOfRange)",
        0x33 => " (securityAccessDenied)",
        0x35 => " (invalidKey)",
        0x36 => " (exceedNumberOfAttempts)",
        0x37 => " (requiredTimeDelayNotExpired)",
        _ => "",
    };
}

/// <summary>
/// B strips only spaces, CR and LF. Tabs, other separators or an odd digit count make
/// Convert.FromHexString throw FormatException.
/// </summary>
public static class Hex
{
    /// Byte[] → "A07E10..."
    public static string S(ReadOnlySpan<byte> b) => Convert.ToHexString(b);
    /// "A0 7E 10" → byte[] (tolerant of spaces and line breaks)
    public static byte[] B(string s) => Convert.FromHexString(
        s.Replace(" ", "").Replace("\r", "").Replace("\n", ""));
}
public interface IUdsChannel
{
    byte[] Transact(ReadOnlySpan<byte> request, int timeoutMs);
    byte[] Receive(int timeoutMs);
    /// <summary>
    /// The default ignores expectLen; an implementation may use it.
    /// </summary>
    byte[] Transact(ReadOnlySpan<byte> request, int timeoutMs, int expectLen)
        => Transact(request, timeoutMs);
    /// <summary>
    /// 4095 is the largest payload an ISO-TP first frame's 12-bit length can announce.
    /// </summary>
    int MaxRequest => 4095;
    /// <summary>Response-free message specified by physical ID (e.g. CAN broadcast).</summary>
    void Broadcast(uint id, ReadOnlySpan<byte> data) { }
}
public sealed class IsoTpChannel : IUdsChannel
{
    private ICanBus _bus;
    private readonly IsoTp _tp;
    public IsoTpChannel(ICanBus bus, Action<string>? log = null)
    { _bus = bus; _tp = new IsoTp(_bus, 0x720, 0x728, log); }
    public byte[] Transact(ReadOnlySpan<byte> request, int timeoutMs)
    {
        // Drops frames left over from an earlier exchange so they are not read as this request's
        // reply. ICanBus.Flush is a no-op by default, so adapters that don't override it keep
        // stale frames.
        _bus.Flush();
        // The timeout is stored on the shared IsoTp instance and stays in effect until the next
        // Transact or Receive sets it again.
        _tp.TimeoutMs = timeoutMs;
        _tp.Send(request);
        return _tp.Receive();
    }
    /// <summary>
    /// Unlike Transact, this does not flush, so frames already queued stay readable. That allows
    /// further replies to be collected after a Transact.
    /// </summary>
    public byte[] Receive(int timeoutMs)
    {
        _tp.TimeoutMs = timeoutMs;
        return _tp.Receive();
    }
    /// <summary>
    /// Sent as one raw frame, bypassing ISO-TP segmentation and the fixed IsoTp IDs.
    /// </summary>
    public void Broadcast(uint id, ReadOnlySpan<byte> data) => _bus.Send(new CanFrame(id, data.ToArray()));
}
/// <summary>
/// One field of a chart, measured O!p59 compatible description.
/// Note format: "NAME (tags...) description", tags: hex, timer, word, long, xy, great/small, dec(scale), q2-q15, reversed.
/// </summary>
public sealed record EeField(int Addr, int Len, string Type, string Group, string Name, string Note,
    IReadOnlyList<int> Allowed,
    IReadOnlyDictionary<int, string> Bits)
{
    /// <summary>
    /// Exclusive end: Addr 0x10 with Len 2 gives End 0x12.
    /// </summary>
    public int End => Addr + Len;
    /// <summary>Value → label merged from allowed/bit hints and "0.05 LO, 41 HI" style note.</summary>
    public IReadOnlyDictionary<int, string> ValueLabels { get; init; } = new Dictionary<int, string>();
    /// <summary>Bit position → label (from e.g. "bit4=NEUTRAL switch status"); empty if none.</summary>
    public IReadOnlyDictionary<int, string> BitMeaning { get; init; } = new Dictionary<int, string>();
    /// <summary>Display unit written right of the value: dec → "(mm)" etc., dec(scale) → "(g)" etc.
    /// Empty when none (e.g. a "unit [x unit]" pair — the value stays unitless).</summary>
    public string Unit { get; init; } = "";
    /// <summary>Axis-format counterparts: plot axes label a pair's X/Y bytes with the unit
    /// written inside their brackets — "Engine Speed[r/min]", "Vehicle Speed[km/h]". Set only
    /// for a "unit [x unit]" pair, where it differs from Unit; otherwise axes use Unit as-is.</summary>
    public string XUnit { get; init; } = "";
    public string YUnit { get; init; } = "";
    /// <summary>Display multiplier from dec(scale) tags — firmware scaling, so capture renders
    /// like the ECU's own tool (e.g. twist: raw → V; spark advance: raw → °).</summary>
    public decimal XScale { get; init; } = 1;
    public decimal YScale { get; init; } = 1;
    /// <summary>Hex-word value hint for the detail popup (ignition coil pin-IO decode).</summary>
    public Func<int, string>? ValueHint { get; init; }
    /// <summary>Bit position of a flag short ("bit4"-style field, O!p59's bit4 SHORT
    /// presentation). ONLY valid with Len==1 and single-bit Allowed; consumers check
    /// those first.</summary>
    public int FlagBit { get; init; }
    /// <summary>ON/OFF words for a flag short — explicit, else defaults truthy/falsy.</summary>
    public string OnLabel { get; init; } = "";
    public string OffLabel { get; init; } = "";
}
