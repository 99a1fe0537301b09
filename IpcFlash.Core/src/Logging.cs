namespace IpcFlash.Core;

/// <summary>How much the log shows; each level includes the ones before it.</summary>
public enum LogLevel { Info, Uds, Trace }

/// <summary>Log output of a session: the screen and, optionally, a file.</summary>
public static class Logging
{
    /// <summary>Forwards each line to the screen and appends it, timestamped, to the log file. Safe from worker threads.</summary>
    public sealed class Sink : IDisposable
    {
        private readonly Action<string> _ui;
        private StreamWriter? _file;
        private readonly object _lock = new();

        public Sink(Action<string> ui, string? path)
        {
            _ui = ui;
            if (path != null) _file = new StreamWriter(path, append: true) { AutoFlush = true };
        }

        public void Write(string line)
        {
            lock (_lock) _file?.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {line}");
            _ui(line);
        }

        public void Dispose()
        {
            // A line written after this reaches only the screen.
            lock (_lock) { _file?.Dispose(); _file = null; }
        }
    }

    /// <summary>Adapter commands are traced at Trace; UDS requests and responses are logged from Uds up.</summary>
    public static void Apply(LogLevel level, ElmUds? adapter, Uds? uds)
    {
        if (adapter != null) adapter.Trace = level >= LogLevel.Trace;
        if (uds != null) uds.LogTraffic = level >= LogLevel.Uds;
    }
}
