// Stand-in for the ELM327/STN CAN adapter: speaks the adapter's text protocol on standard input and
// output (socat puts it behind a pty) and passes CAN frames to the cluster stand-in.
using System.Collections.Concurrent;
using System.Text;
using ClusterStub;

// Reads standard input on a background thread into a queue, and the main loop at the end takes
// each CR-ended line from it. Each line is echoed if enabled, answered through Answer, and
// followed by the > prompt. The adapter settings are top-level variables shared by every local
// function, and all traffic to the cluster goes through cluster.OnFrame and cluster.Bus.
bool elm = args.Contains("--elm");
int ei = Array.IndexOf(args, "--eeprom");
byte[] eeprom = new byte[0x800];
if (ei >= 0 && ei + 1 < args.Length) eeprom = File.ReadAllBytes(args[ei + 1]);
else { Array.Fill(eeprom, (byte)0xFF); eeprom[0x00A] = 0x14; eeprom[0x00B] = 0x12; }
if (eeprom.Length != 0x800) { Console.Error.WriteLine("--eeprom: 2048 bytes expected"); return 1; }

var cluster = new Cluster(eeprom);
var output = Console.OpenStandardOutput();
var input = new BlockingCollection<char>();
new Thread(() =>
{
    var s = Console.OpenStandardInput();
    int b;
    while ((b = s.ReadByte()) >= 0) input.Add((char)b);
    input.CompleteAdding();
}) { IsBackground = true }.Start();

const string ElmBanner = "ELM327 v1.5", StnBanner = "STN2120 v5.10.3";
bool echo = true, headers = true, spaces = true, caf = true, replies = true, afterBaud = false;
uint header = 0x7DF;
uint? receiveFilter = null;
int timeoutMs = 0x32 * 4;

void Send(string s) { var b = Encoding.Latin1.GetBytes(s); output.Write(b); output.Flush(); }

string? ReadLine()
{
    var sb = new StringBuilder();
    foreach (char c in input.GetConsumingEnumerable())
    {
        if (c == '\r') return sb.ToString();
        if (c != '\n') sb.Append(c);
    }
    return null;
}

string Frame(uint id, byte[] d)
{
    string sep = spaces ? " " : "";
    return (headers ? $"{id:X3}{sep}" : "") + string.Join(sep, d.Select(x => x.ToString("X2")));
}

// Prints the cluster's frames that appear within the wait, at most maxFrames (0 = any number).
// With auto-formatting the adapter answers first frames with flow control itself.
List<string> Collect(int waitMs, int maxFrames)
{
    var lines = new List<string>();
    long end = Environment.TickCount64 + waitMs;
    while (cluster.Bus.Count > 0 && (maxFrames == 0 || lines.Count < maxFrames))
    {
        var (due, id, data) = cluster.Bus[0];
        if (due > end) break;
        while (Environment.TickCount64 < due) Thread.Sleep(1);
        cluster.Bus.RemoveAt(0);
        if (receiveFilter is { } only && id != only) continue;
        lines.Add(Frame(id, data));
        if (caf && data[0] >> 4 == 1) cluster.OnFrame(Cluster.RxPhys, [0x30, 0x00, 0x00]);
    }
    return lines;
}

// With auto-formatting on, a request is segmented like ISO-TP; the cluster's flow control is consumed here.
List<string> Request(uint id, byte[] msg, int waitMs, int maxFrames)
{
    cluster.Bus.Clear();
    if (msg.Length <= 7) cluster.OnFrame(id, [(byte)msg.Length, .. msg]);
    else
    {
        cluster.OnFrame(id, [(byte)(0x10 | msg.Length >> 8), (byte)msg.Length, .. msg[..6]]);
        cluster.Bus.Clear();
        for (int p = 6, sn = 1; p < msg.Length; p += 7, sn++)
            cluster.OnFrame(id, [(byte)(0x20 | sn & 0xF), .. msg[p..Math.Min(msg.Length, p + 7)]]);
    }
    return replies ? Collect(waitMs, maxFrames) : [];
}

byte[]? HexBytes(string s)
{
    s = s.Replace(" ", "");
    try { return s.Length > 0 && s.Length % 2 == 0 ? Convert.FromHexString(s) : null; } catch (FormatException) { return null; }
}

string? Answer(string line)
{
    string cmd = line.Replace(" ", "").ToUpperInvariant();
    if (cmd.Length == 0)
    {
        if (!afterBaud) return "";
        afterBaud = false;
        return "OK";
    }
    if (cmd.StartsWith("ST") && elm) return "?";
    switch (cmd)
    {
        case "ATZ" or "ATWS": echo = true; return "\r" + ElmBanner;
        case "ATI": return ElmBanner;
        case "ATE0": echo = false; return "OK";
        case "ATE1": echo = true; return "OK";
        case "ATH0": headers = false; return "OK";
        case "ATH1": headers = true; return "OK";
        case "ATS0": spaces = false; return "OK";
        case "ATS1": spaces = true; return "OK";
        case "ATCAF0": caf = false; return "OK";
        case "ATCAF1": caf = true; return "OK";
        case "ATR0": replies = false; return "OK";
        case "ATR1": replies = true; return "OK";
        case "STI": return StnBanner;
        case "STDI": return "OBDLink SX r4.2";
        case "ATPPS":
            // Every programmable parameter is reported as FF and off. ATPP commands that set one
            // are only answered OK and change nothing here.
            return string.Join("\r", Enumerable.Range(0, 16).Select(r =>
                string.Join(" ", Enumerable.Range(0, 4).Select(c => $"{r * 4 + c:X2}:FF F"))));
        case "ATMA":
        {
            while (true)
            {
                foreach (var l in Collect(0, 1)) Send(l + "\r");
                if (input.TryTake(out char c, 1)) { if (c == '\r') break; }
            }
            return "STOPPED";
        }
    }
    if (cmd.StartsWith("STBR") && int.TryParse(cmd[4..], out _))
    {
        // OK at the old rate, the banner at the new one, then OK once a CR confirms the switch.
        Send("OK\r");
        Thread.Sleep(20);
        Send(StnBanner + "\r");
        afterBaud = true;
        return null;
    }
    if (cmd.StartsWith("ATST") && cmd.Length == 6) { timeoutMs = Convert.ToInt32(cmd[4..], 16) * 4; return "OK"; }
    if (cmd.StartsWith("ATCRA")) { receiveFilter = cmd.Length > 5 ? Convert.ToUInt32(cmd[5..], 16) : null; return "OK"; }
    if (cmd.StartsWith("ATSH")) { header = Convert.ToUInt32(cmd[4..], 16); return "OK"; }
    if (cmd.StartsWith("STPX")) return Stpx(line);
    // Any AT or ST command not handled above gets OK in this stub, whereas a real ELM327 answers a
    // command it does not understand with ?.
    if (cmd.StartsWith("AT") || cmd.StartsWith("ST")) return "OK";
    var bytes = HexBytes(cmd);
    if (bytes == null) return "?";
    List<string> lines;
    if (caf) lines = Request(header, bytes, timeoutMs, 0);
    else
    {
        cluster.OnFrame(header, bytes.Length > 8 ? bytes[..8] : bytes);
        lines = replies ? Collect(timeoutMs, 0) : [];
    }
    return lines.Count > 0 ? string.Join("\r", lines) : replies ? "NO DATA" : "";
}

// STPX h:id, t:ms, r:frames, d:hex | l:length (the data then follows after a DATA prompt)
string Stpx(string line)
{
    var parts = line[4..].Split(',').Select(p => p.Trim().Split(':', 2)).Where(p => p.Length == 2)
        .ToDictionary(p => p[0].Trim().ToLowerInvariant(), p => p[1].Trim());
    uint id = parts.TryGetValue("h", out var h) ? Convert.ToUInt32(h, 16) : header;
    int t = parts.TryGetValue("t", out var ts) ? int.Parse(ts) : timeoutMs;
    int r = parts.TryGetValue("r", out var rs) ? int.Parse(rs) : 0;
    byte[]? data;
    if (parts.TryGetValue("l", out var ls))
    {
        Send("DATA\r");
        data = HexBytes(ReadLine() ?? "");
        if (data == null || data.Length != int.Parse(ls)) return "?";
    }
    else data = parts.TryGetValue("d", out var d) ? HexBytes(d) : null;
    if (data == null) return "?";
    if (rs == "0")
    {
        if (caf) Request(id, data, 0, 0); else cluster.OnFrame(id, data);
        cluster.Bus.Clear();
        return "OK";
    }
    if (!caf) { cluster.OnFrame(id, data); var raw = Collect(t, r); return raw.Count > 0 ? string.Join("\r", raw) : "NO DATA"; }
    var lines = Request(id, data, t, r);
    return lines.Count > 0 ? string.Join("\r", lines) : "NO DATA";
}

while (ReadLine() is { } line)
{
    if (echo) Send(line + "\r");
    if (Answer(line) is { } reply) Send(reply.Length > 0 ? reply + "\r\r>" : "\r>");
}
return 0;
