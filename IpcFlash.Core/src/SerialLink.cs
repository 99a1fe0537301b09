using System.IO.Ports;
using System.Text;

namespace IpcFlash.Core;

/// <summary>Text link to the adapter: commands end with CR, replies end with the '>' prompt.</summary>
public interface ISerialLink : IDisposable
{
    bool IsOpen { get; }
    void Open();
    string Describe { get; }
    int Baud { get; }
    void SetBaud(int baud);
    /// <summary>Drops everything received and not yet read.</summary>
    void Purge();
    void Write(string text);
    /// <summary>Reads up to and including <paramref name="token"/>. On timeout it returns "" and keeps what came,
    /// or, with <paramref name="report"/>, hands over what came.</summary>
    string ReadUntil(string token, int timeoutMs, bool report = false);
    /// <summary>Writes the command and CR, reads to the prompt and returns the cleaned reply without the echo.</summary>
    string Command(string cmd, int timeoutMs);

    /// <summary>Reply lines without the prompt, blank lines and surrounding spaces, joined by '\n'.</summary>
    static string Clean(string raw) => string.Join('\n', raw.Replace('>', '\n').Split(['\r', '\n'])
        .Select(l => l.Trim()).Where(l => l.Length > 0));
}

/// <summary>The program's serial link over System.IO.Ports (FTDI or any other serial adapter).</summary>
public sealed class FtdiLink : ISerialLink
{
    private readonly SerialPort _port;
    private readonly StringBuilder _rx = new();

    public FtdiLink(string port, int baud)
    {
        _port = new SerialPort(port, baud) { ReadTimeout = 50, WriteTimeout = 2000, Encoding = Encoding.Latin1 };
    }

    /// <summary>True when the port sits on an FTDI chip (USB vendor 0403), found through sysfs.</summary>
    public static bool TryFind(string port, out string? info)
    {
        info = null;
        try
        {
            var dir = new DirectoryInfo($"/sys/class/tty/{Path.GetFileName(port)}/device").ResolveLinkTarget(true) as DirectoryInfo;
            for (var d = dir; d != null; d = d.Parent)
            {
                var vendor = Path.Combine(d.FullName, "idVendor");
                if (!File.Exists(vendor)) continue;
                info = $"USB {File.ReadAllText(vendor).Trim()}:{File.ReadAllText(Path.Combine(d.FullName, "idProduct")).Trim()}";
                return info.StartsWith("USB 0403", StringComparison.Ordinal);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return false;
    }

    /// <summary>Opens the port; on an FTDI chip the latency timer is lowered to 1 ms where the system allows it.</summary>
    public static FtdiLink OpenBest(string port, int baud)
    {
        var link = new FtdiLink(port, baud);
        link.Open();
        if (TryFind(port, out _))
        {
            try { File.WriteAllText($"/sys/bus/usb-serial/devices/{Path.GetFileName(port)}/latency_timer", "1"); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return link;
    }

    public bool IsOpen => _port.IsOpen;
    public void Open() => _port.Open();
    public string Describe => $"{_port.PortName} @ {_port.BaudRate} baud" + (TryFind(_port.PortName, out var i) ? $" (FTDI {i})" : "");
    public int Baud => _port.BaudRate;
    public void SetBaud(int baud) => _port.BaudRate = baud;

    public void Purge()
    {
        _rx.Clear();
        _port.DiscardInBuffer();
    }

    public void Write(string text) => _port.Write(text);

    public string ReadUntil(string token, int timeoutMs, bool report = false)
    {
        long end = Environment.TickCount64 + timeoutMs;
        while (true)
        {
            int i = _rx.ToString().IndexOf(token, StringComparison.Ordinal);
            if (i >= 0)
            {
                string s = _rx.ToString(0, i + token.Length);
                _rx.Remove(0, i + token.Length);
                return s;
            }
            if (Environment.TickCount64 >= end)
            {
                if (!report) return "";
                string s = _rx.ToString();
                _rx.Clear();
                return s;
            }
            if (_port.BytesToRead > 0) _rx.Append(_port.ReadExisting());
            else Thread.Sleep(1);
        }
    }

    public string Command(string cmd, int timeoutMs)
    {
        Write(cmd + "\r");
        var lines = ISerialLink.Clean(ReadUntil(">", timeoutMs, report: true)).Split('\n').ToList();
        if (cmd.Length > 0 && lines.Count > 0 && lines[0] == cmd.Trim()) lines.RemoveAt(0);
        return string.Join('\n', lines);
    }

    public void Dispose() => _port.Dispose();
}
