namespace WelbeTor.Launcher.Patching.Abstractions;

/// <summary>
/// CRC32 as patchlist.xml records it, for payloads and installed files alike.
/// </summary>
public interface ICrc32Calculator
{
    Task<uint> ComputeAsync(string filePath, CancellationToken cancellationToken = default);

    Task<uint> ComputeAsync(Stream stream, CancellationToken cancellationToken = default);
}
