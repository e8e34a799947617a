/*
 * Declares persistence of LauncherState: LoadAsync returns the stored state and SaveAsync writes a
 * given state, both cancellable.
 */
using System.Threading;
using System.Threading.Tasks;
using WelbeTor.Launcher.Core.Models;

namespace WelbeTor.Launcher.Core.Abstractions;

public interface ILauncherStateStore
{
    Task<LauncherState> LoadAsync(CancellationToken cancellationToken = default);

    Task SaveAsync(LauncherState state, CancellationToken cancellationToken = default);
}
