namespace IpcFlash.App;

/// <summary>A selectable serial baud-rate preset.</summary>
/// <param name="Baud">The rate in baud.</param>
/// <param name="Label">Display text.</param>
public sealed record BaudOption(int Baud, string Label);

/// <summary>A selectable log verbosity level preset.</summary>
/// <param name="Level">The log level.</param>
/// <param name="Label">Display text.</param>
public sealed record LogLevelOption(IpcFlash.Core.LogLevel Level, string Label);
