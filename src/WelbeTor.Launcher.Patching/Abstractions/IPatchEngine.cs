using WelbeTor.Launcher.Patching.Models;

namespace WelbeTor.Launcher.Patching.Abstractions;

/// <summary>
/// One update or repair run over the whole client; the view model depends on this, not the engine.
/// </summary>
public interface IPatchEngine
{
    Task<PatchResult> RunAsync(
        PatchRunOptions options,
        IProgress<PatchProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
