namespace WelbeTor.Launcher.Patching.Models;

/// <summary>
/// TotalBytes is 0 while the size is unknown; WasResumed tells a continued .part from a fresh start.
/// </summary>
public sealed record DownloadProgress(
    long BytesReceived,
    long TotalBytes,
    long BytesPerSecond,
    double Percent,
    bool WasResumed);
