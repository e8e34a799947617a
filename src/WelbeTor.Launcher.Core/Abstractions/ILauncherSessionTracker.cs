/*
 * Declares a two-step session lifecycle: begin with the launcher Version, which yields a
 * LauncherSessionStartResult, then complete the session.
 */
using System.Threading;
using System.Threading.Tasks;
using WelbeTor.Launcher.Core.Models;

namespace WelbeTor.Launcher.Core.Abstractions;

public interface ILauncherSessionTracker
{
    Task<LauncherSessionStartResult> BeginSessionAsync(Version launcherVersion, CancellationToken cancellationToken = default);

    Task CompleteSessionAsync(CancellationToken cancellationToken = default);
}
