namespace NorreZa.Core;

/// <summary>
/// Bytes so far out of the total; EstimatedRemaining stays null while no speed is known.
/// </summary>
public sealed record DownloadProgress(long DownloadedBytes, long TotalBytes)
{
    public double BytesPerSecond { get; init; }
    public TimeSpan? EstimatedRemaining { get; init; }
}
