/*
 * Declares news loading: a NewsFeedRequest describing the feed and its limits goes in, and a
 * NewsFeedResult comes back.
 */
using System.Threading;
using System.Threading.Tasks;
using WelbeTor.Launcher.Core.Models;

namespace WelbeTor.Launcher.Core.Abstractions;

public interface INewsService
{
    Task<NewsFeedResult> LoadAsync(NewsFeedRequest request, CancellationToken cancellationToken = default);
}
