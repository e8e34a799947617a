/*
 * Immutable snapshot of patch progress: current-file bytes and percent, overall percent and file
 * counts, active downloads and transfer rate.
 */
namespace WelbeTor.Launcher.Patching.Models;

public sealed record PatchProgress(
    PatchOperation Operation,
    string CurrentFile,
    double CurrentFilePercent,
    double OverallPercent,
    long CurrentFileBytes,
    long CurrentFileTotalBytes,
    int CompletedFiles,
    int TotalFiles,
    int ActiveDownloads,
    long BytesPerSecond,
    string StatusMessage);
