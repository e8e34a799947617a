namespace WelbeTor.Launcher.Patching.Abstractions;

/// <summary>
/// Puts a verified staged file in place so a crash never leaves a half-written game file.
/// </summary>
public interface IAtomicFileReplacer
{
    Task ReplaceAsync(string stagedFile, string destinationFile, CancellationToken cancellationToken = default);
}
