namespace WelbeTor.Launcher.Core.Models;

/// <summary>
/// Describes a created diagnostic bundle.
/// </summary>
public sealed record DiagnosticBundleResult(
    string ArchivePath,
    long ArchiveSizeBytes,
    int IncludedFileCount,
    DateTimeOffset CreatedUtc);
