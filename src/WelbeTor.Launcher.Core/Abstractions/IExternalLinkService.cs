/*
 * Declares one asynchronous, cancellable operation that opens the given URL string.
 */
using System.Threading;
using System.Threading.Tasks;

namespace WelbeTor.Launcher.Core.Abstractions;

public interface IExternalLinkService
{
    Task OpenAsync(string url, CancellationToken cancellationToken = default);
}
