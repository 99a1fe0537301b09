namespace CPEdit.Core;

/// <summary>Cluster texts: one Latin-1 byte per character, zero-terminated in flash.</summary>
public static class ClusterText
{
    /// <summary>Reads the zero-terminated text at <paramref name="addr"/> inside the block.</summary>
    public static string Read(FlashBlock b, uint addr)
    {
        int start = b.Off(addr), end = start;
        while (end < b.Data.Length && b.Data[end] != 0) end++;
        return Decode(b.Data[start..end]);
    }

    /// <summary>Turns text bytes into a string, stopping at the first zero.</summary>
    public static string Decode(byte[] bytes)
    {
        int n = Array.IndexOf(bytes, (byte)0);
        return System.Text.Encoding.Latin1.GetString(bytes, 0, n < 0 ? bytes.Length : n);
    }
}
