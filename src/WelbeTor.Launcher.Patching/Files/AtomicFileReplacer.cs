/*
 * Moves a verified staged file over its destination. It uses a plain move when no destination
 * exists and File.Replace otherwise. The staged file must sit in the destination's own directory,
 * which is checked before anything changes. File.Replace keeps a uniquely named backup, which is
 * deleted afterwards. If Replace is unsupported on the platform, or throws an IOException while
 * the staged file still exists, an overwriting move is used instead.
 */
using WelbeTor.Launcher.Patching.Abstractions;

namespace WelbeTor.Launcher.Patching.Files;

public sealed class AtomicFileReplacer : IAtomicFileReplacer
{
    /// <summary>
    /// All the work is synchronous. The token is checked once, before any change, and a completed
    /// task is returned.
    /// </summary>
    public Task ReplaceAsync(string stagedFile, string destinationFile, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stagedFile);
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFile);
        cancellationToken.ThrowIfCancellationRequested();

        var stagedFull = Path.GetFullPath(stagedFile);
        var destinationFull = Path.GetFullPath(destinationFile);
        var stagedDirectory = Path.GetDirectoryName(stagedFull) ?? string.Empty;
        var destinationDirectory = Path.GetDirectoryName(destinationFull) ?? string.Empty;

        // Directories are compared case-insensitively after full-path normalization, so a staged
        // file in another directory is rejected with no side effects.
        if (!string.Equals(stagedDirectory, destinationDirectory, StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Atomic replacement requires staging in the destination directory.");
        }

        Directory.CreateDirectory(destinationDirectory);

        if (!File.Exists(destinationFile))
        {
            File.Move(stagedFile, destinationFile);
            return Task.CompletedTask;
        }

        // File.Replace fails on a read-only destination, so that flag is cleared first.
        var attributes = File.GetAttributes(destinationFile);
        if ((attributes & FileAttributes.ReadOnly) != 0)
        {
            File.SetAttributes(destinationFile, attributes & ~FileAttributes.ReadOnly);
        }

        var backup = destinationFile + ".welbetor.backup." + Guid.NewGuid().ToString("N");

        try
        {
            File.Replace(stagedFile, destinationFile, backup, ignoreMetadataErrors: true);
            SafeDelete(backup);
        }
        catch (PlatformNotSupportedException)
        {
            SafeDelete(backup);
            // With no File.Replace, the overwriting move is used directly and the backup name goes
            // unused.
            File.Move(stagedFile, destinationFile, overwrite: true);
        }
        catch (IOException) when (File.Exists(stagedFile))
        {
            // Backup handling is best-effort. If Replace failed, perform an explicit
            // overwrite move without deleting the verified stage prematurely.
            SafeDelete(backup);
            File.Move(stagedFile, destinationFile, overwrite: true);
        }

        return Task.CompletedTask;
    }

    private static void SafeDelete(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch
        {
            // Backup cleanup is intentionally non-fatal.
        }
    }
}
