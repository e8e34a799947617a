using WelbeTor.Launcher.Patching.Models;

namespace WelbeTor.Launcher.Patching.Abstractions;

/// <summary>
/// Fetches patchlist.xml, so transport and retries stay apart from parsing.
/// </summary>
public interface IPatchManifestClient
{
    Task<PatchManifest> GetManifestAsync(Uri patchListUri, CancellationToken cancellationToken = default);
}
