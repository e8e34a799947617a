/*
 * Settings for one update check: where to fetch the updater, the running version, metadata cached
 * from earlier checks, the last failed build, and signing rules. FailedBuildRetryDelay defaults to
 * 24 hours, RetryCount to 3, and MaximumDownloadBytes to 536870912 bytes, which is 512 MiB.
 */
namespace WelbeTor.Launcher.Updating.Models;

public sealed class SelfUpdateOptions
{
    public required Uri UpdaterUri { get; init; }
    public required Version CurrentVersion { get; init; }
    public required string WorkingDirectory { get; init; }
    public string? CachedETag { get; init; }
    public DateTimeOffset? CachedLastModifiedUtc { get; init; }
    public long? CachedContentLength { get; init; }
    public string? CachedRemoteVersion { get; init; }
    public string? CachedRemoteSha256 { get; init; }
    public DateTimeOffset? LastFailedSelfUpdateUtc { get; init; }
    public string? LastFailedRemoteSha256 { get; init; }
    public bool RequireSignedUpdater { get; init; }
    public string? TrustedPublisherThumbprint { get; init; }
    public TimeSpan FailedBuildRetryDelay { get; init; } = TimeSpan.FromHours(24);
    public long MaximumDownloadBytes { get; init; } = 536870912;
    public int RetryCount { get; init; } = 3;
}
