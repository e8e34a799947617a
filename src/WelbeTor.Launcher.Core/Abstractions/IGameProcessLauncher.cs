/*
 * Declares a check on whether a relative game path exists and an asynchronous launch of it with
 * optional arguments.
 */
using System.Threading;
using System.Threading.Tasks;

namespace WelbeTor.Launcher.Core.Abstractions;

public interface IGameProcessLauncher
{
    bool Exists(string relativeGamePath);

    Task LaunchAsync(string relativeGamePath, string? arguments = null, CancellationToken cancellationToken = default);
}
