using WelbeTor.Launcher.Patching.Models;

namespace WelbeTor.Launcher.Patching.Abstractions;

/// <summary>
/// Downloads one payload; expectedSize 0 means the size is not known in advance.
/// </summary>
public interface IPatchFileDownloader
{
    Task<DownloadResult> DownloadAsync(
        Uri uri,
        string destinationFile,
        long expectedSize,
        int maximumAttempts,
        IProgress<DownloadProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
