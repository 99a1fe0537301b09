using System.Diagnostics;
using CPEdit.Core;
using IpcFlash.Core;

// Lang is process-wide, so tests that switch it run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IpcFlash.Core.Tests;

/// <summary>Starts the adapter and cluster stand-in (stubs/) behind a pty made by socat.</summary>
public sealed class StandIn : IDisposable
{
    private readonly Process _socat;
    public string Port { get; } = $"/tmp/ipcflash-test-{Guid.NewGuid():N}";
    public List<string> Log { get; } = new();

    public StandIn(params string[] args)
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "ClusterStub.dll");
        _socat = Process.Start(new ProcessStartInfo("socat", [$"pty,link={Port},raw,echo=0", $"EXEC:dotnet {dll} {string.Join(' ', args)}"]))!;
        var sw = Stopwatch.StartNew();
        while (!File.Exists(Port) && sw.ElapsedMilliseconds < 10000) Thread.Sleep(20);
    }

    /// <summary>The program's chain: FtdiLink → ElmUds.Init → Uds → Flasher.</summary>
    public (ElmUds Adapter, Uds Uds, Flasher Flasher) Connect(int maxBaud = 2_000_000)
    {
        var adapter = new ElmUds(FtdiLink.OpenBest(Port, 115200), Write) { MaxBaud = maxBaud };
        adapter.Init();
        var uds = new Uds(adapter, Write);
        return (adapter, uds, new Flasher(uds) { Log = Write });
    }

    private void Write(string line) { lock (Log) Log.Add(line); }

    public void Dispose()
    {
        try { _socat.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _socat.WaitForExit(5000);
    }

    /// <summary>An SBL image for the cluster's RAM, with its call address.</summary>
    public static VbfImage Sbl() => Vbf("SBL", [(0x40000000, Enumerable.Range(0, 700).Select(i => (byte)i).ToArray())], [], "call = 0x40000000;");

    /// <summary>Writes a VBF built by the library and loads it the way the program does.</summary>
    public static VbfImage Vbf(string type, IReadOnlyList<(uint, byte[])> blocks, IReadOnlyList<VbfRegion> erase, string extra = "")
    {
        var header = VbfFile.DefaultHeader("TEST-" + type, type).Replace("file_checksum", extra + "\r\n    file_checksum");
        var path = Path.Combine(Path.GetTempPath(), $"ipcflash-{Guid.NewGuid():N}.vbf");
        File.WriteAllBytes(path, VbfFile.Build(header, blocks, erase));
        return VbfImage.Load(path);
    }

    public static byte[] Pattern(int n, int seed) => Enumerable.Range(0, n).Select(i => (byte)(i * 7 + seed)).ToArray();
}
