/*
 * Contract that starts the separate self-updater from a prepared launch request.
 */
using WelbeTor.Launcher.Updating.Models;

namespace WelbeTor.Launcher.Updating.Abstractions;

public interface ISelfUpdaterLauncher
{
    Task<SelfUpdaterLaunchResult> LaunchAsync(SelfUpdateLaunchRequest request, CancellationToken cancellationToken = default);
}
