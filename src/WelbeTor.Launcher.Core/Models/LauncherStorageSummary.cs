namespace WelbeTor.Launcher.Core.Models;

/// <summary>
/// Summarizes storage consumption for one launcher-managed area.
/// </summary>
public sealed record LauncherStorageSummary(
    long TotalBytes,
    int FileCount);
