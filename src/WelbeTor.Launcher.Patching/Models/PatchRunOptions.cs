/*
 * Settings for one patch run, defaulting to four parallel downloads, four download attempts, three
 * archive attempts and a 32 GiB extracted-file cap. Validate checks them all and throws on the
 * first bad value.
 */
namespace WelbeTor.Launcher.Patching.Models;

public sealed class PatchRunOptions
{
    public required Uri PatchListUri { get; init; }
    public required string InstallationDirectory { get; init; }
    public required string CacheDirectory { get; init; }
    public int MaxParallelDownloads { get; init; } = 4;
    public int MaximumDownloadAttempts { get; init; } = 4;
    public int MaximumArchiveAttempts { get; init; } = 3;
    public long MaximumExtractedFileBytes { get; init; } = 32L * 1024 * 1024 * 1024;
    public bool ForceUpdate { get; init; }
    public bool RepairClient { get; init; }

    public void Validate()
    {
        // IsAbsoluteUri is tested first because reading Scheme from a relative Uri throws
        // InvalidOperationException.
        if (!PatchListUri.IsAbsoluteUri ||
            (PatchListUri.Scheme != Uri.UriSchemeHttp && PatchListUri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException("PatchListUri must be an absolute HTTP or HTTPS URL.");
        }

        EnsureDirectory(InstallationDirectory, nameof(InstallationDirectory));
        EnsureDirectory(CacheDirectory, nameof(CacheDirectory));

        // Allowed ranges are 1–8 parallel downloads, 1–10 for each attempt count, and any positive
        // extracted-size limit.
        if (MaxParallelDownloads is < 1 or > 8)
        {
            throw new ArgumentOutOfRangeException(
                nameof(MaxParallelDownloads),
                "Parallel downloads must be between 1 and 8.");
        }

        if (MaximumDownloadAttempts is < 1 or > 10)
            throw new ArgumentOutOfRangeException(nameof(MaximumDownloadAttempts));
        if (MaximumArchiveAttempts is < 1 or > 10)
            throw new ArgumentOutOfRangeException(nameof(MaximumArchiveAttempts));
        if (MaximumExtractedFileBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(MaximumExtractedFileBytes));
    }

    /// <summary>
    /// Only rejects null, empty or whitespace values; it neither checks for the directory nor
    /// creates it.
    /// </summary>
    private static void EnsureDirectory(string value, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("Directory is required.", propertyName);
    }
}
