/*
 * Immutable outcome of an update check: whether a newer updater exists, where it was staged, its
 * hash and download metadata, plus security and status text, both empty unless set.
 */
namespace WelbeTor.Launcher.Updating.Models;

public sealed class SelfUpdateCheckResult
{
    public bool UpdateAvailable { get; init; }
    public Version? RemoteVersion { get; init; }
    public string StagedExecutable { get; init; }
    public string Sha256 { get; init; }
    public long? Size { get; init; }
    public string? ETag { get; init; }
    public DateTimeOffset? LastModifiedUtc { get; init; }
    public bool WasDownloaded { get; init; }
    public string SecurityStatus { get; init; } = string.Empty;
    public string StatusMessage { get; init; } = string.Empty;
}
