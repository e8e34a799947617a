/*
 * Contract for checking for a newer updater, reporting progress optionally and returning the check
 * result.
 */
using WelbeTor.Launcher.Updating.Models;

namespace WelbeTor.Launcher.Updating.Abstractions;

public interface ISelfUpdateService
{
    Task<SelfUpdateCheckResult> CheckAsync(
        SelfUpdateOptions options,
        IProgress<SelfUpdateProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
