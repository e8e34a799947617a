/*
 * Sizes and empties the launcher's cache and temp folders, and opens the installation or log
 * folder in the system's file manager. The constructor makes every path absolute once, and the
 * summary and the clear walk the same two-folder array, so the reported size covers the folders a
 * clear empties. Both walks run through Task.Run, and the clear writes its log entry only after
 * its walk has ended.
 */
using WelbeTor.Launcher.Core.Abstractions;
using WelbeTor.Launcher.Core.Models;
using WelbeTor.Launcher.Infrastructure.Shell;

namespace WelbeTor.Launcher.Infrastructure.Maintenance;

/// <summary>
/// The download cache is the cache and temp folders together; clearing empties them but keeps the
/// folders, which LauncherPaths creates only once, at start.
/// </summary>
public sealed class LauncherMaintenanceService : ILauncherMaintenanceService
{
    private readonly string _installationDirectory;
    private readonly string[] _cacheDirectories;
    private readonly string _logDirectory;
    private readonly ILauncherLogger _logger;

    public LauncherMaintenanceService(
        string installationDirectory,
        string cacheDirectory,
        string tempDirectory,
        string logDirectory,
        ILauncherLogger logger)
    {
        _installationDirectory = Path.GetFullPath(installationDirectory);
        // Cache first, then temp; both operations go through this array in that order.
        _cacheDirectories = [Path.GetFullPath(cacheDirectory), Path.GetFullPath(tempDirectory)];
        _logDirectory = Path.GetFullPath(logDirectory);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public Task<LauncherStorageSummary> GetStorageSummaryAsync(CancellationToken cancellationToken = default)
    {
        // Walking the folders runs off the caller's thread, which is the UI thread in the launcher.
        return Task.Run(() =>
        {
            // Counts files in every subfolder, e.g. files of 10 and 30 bytes in cache and 5 bytes
            // in a temp subfolder give a summary of 45 bytes and 3 files. Enumerating a folder
            // that does not exist throws.
            var files = _cacheDirectories
                .SelectMany(directory => new DirectoryInfo(directory).EnumerateFiles("*", SearchOption.AllDirectories))
                .ToList();
            return new LauncherStorageSummary(files.Sum(file => file.Length), files.Count);
        }, cancellationToken);
    }

    public async Task ClearDownloadCacheAsync(CancellationToken cancellationToken = default)
    {
        await Task.Run(() =>
        {
            foreach (var directory in _cacheDirectories)
            {
                // Only top-level entries are removed; subfolders go with their contents through
                // SafeDelete, so the two root folders remain.
                foreach (var entry in new DirectoryInfo(directory).EnumerateFileSystemInfos())
                {
                    SafeDelete(entry);
                }
            }
        }, cancellationToken).ConfigureAwait(false);

        await _logger.WriteAsync(
            LogLevel.Information,
            "Cleared the launcher download cache.",
            exception: null,
            cancellationToken).ConfigureAwait(false);
    }

    public Task OpenInstallationDirectoryAsync(CancellationToken cancellationToken = default)
        => ShellFolder.OpenAsync(_installationDirectory, _logger, cancellationToken);

    public Task OpenLogDirectoryAsync(CancellationToken cancellationToken = default)
        => ShellFolder.OpenAsync(_logDirectory, _logger, cancellationToken);

    /// <summary>
    /// An entry that fails to delete is skipped, so the loop goes on with the rest.
    /// </summary>
    private static void SafeDelete(FileSystemInfo entry)
    {
        try
        {
            if (entry is DirectoryInfo directory)
            {
                directory.Delete(recursive: true);
            }
            else
            {
                entry.Delete();
            }
        }
        catch
        {
            // A file still in use, such as a running download, stays until the next clear.
        }
    }
}
