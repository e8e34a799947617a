/*
 * Declares one asynchronous, cancellable operation that loads and returns a LauncherConfiguration.
 */
using System.Threading;
using System.Threading.Tasks;
using WelbeTor.Launcher.Core.Models;

namespace WelbeTor.Launcher.Core.Abstractions;

public interface ILauncherConfigurationProvider
{
    Task<LauncherConfiguration> LoadAsync(CancellationToken cancellationToken = default);
}
