using WelbeTor.Launcher.Patching.Models;

namespace WelbeTor.Launcher.Patching.Abstractions;

/// <summary>
/// Turns a patchlist.xml stream into checked entries; sourceUri only records where it came from.
/// </summary>
public interface IPatchManifestParser
{
    Task<PatchManifest> ParseAsync(
        Stream xmlStream,
        Uri? sourceUri = null,
        CancellationToken cancellationToken = default);
}
