using WelbeTor.Launcher.Patching.Models;

namespace WelbeTor.Launcher.Patching.Abstractions;

/// <summary>
/// Unpacks one .lzma payload; maximumOutputBytes bounds what a hostile archive can write.
/// </summary>
public interface ILzmaAloneExtractor
{
    Task<LzmaExtractionResult> ExtractAsync(
        string archiveFile,
        string outputFile,
        long maximumOutputBytes,
        IProgress<LzmaExtractionProgress>? progress = null,
        CancellationToken cancellationToken = default);
}
