namespace IpcFlash.Core;

/// <summary>Flash area that a full or delta write targets.</summary>
public enum FlashTarget { Main, External }

/// <summary>Progress of one transfer phase: bytes done of total, rate and time left.</summary>
public sealed record TransferInfo(string Phase, long Done, long Total, double BytesPerSecond, TimeSpan? Eta)
{
    public double Fraction => Total > 0 ? Math.Clamp(Done / (double)Total, 0, 1) : 0;

    public string Text =>
        // Phases below 1 KB (the erase counts regions) show only their share.
        Total < 1024 ? $"{Phase}: {Fraction:P0}" :
        $"{Phase}: {Done / 1024.0:F1} / {Total / 1024.0:F1} KB ({Fraction:P0})"
        + (BytesPerSecond > 0 ? $", {BytesPerSecond / 1024.0:F2} KB/s" : "")
        + (Eta is { } e ? Lang.L($", zostało {e:m\\:ss}", $", {e:m\\:ss} left") : "");
}
