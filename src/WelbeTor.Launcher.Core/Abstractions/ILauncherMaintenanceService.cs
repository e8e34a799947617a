/*
 * Declares launcher maintenance operations: reading a storage summary, clearing the download
 * cache, and opening the installation and log directories, all asynchronous and cancellable.
 */
using System.Threading;
using System.Threading.Tasks;
using WelbeTor.Launcher.Core.Models;

namespace WelbeTor.Launcher.Core.Abstractions;

public interface ILauncherMaintenanceService
{
    Task<LauncherStorageSummary> GetStorageSummaryAsync(CancellationToken cancellationToken = default);

    Task ClearDownloadCacheAsync(CancellationToken cancellationToken = default);

    Task OpenInstallationDirectoryAsync(CancellationToken cancellationToken = default);

    Task OpenLogDirectoryAsync(CancellationToken cancellationToken = default);
}
