/*
 * Computes a file's SHA-256 digest while other readers may keep it open, streaming it
 * asynchronously through a 128 KiB buffer; a null or whitespace path throws before the file is
 * opened.
 */
using System.Security.Cryptography;

namespace WelbeTor.Launcher.Updating.Integrity;

public sealed class Sha256FileCalculator
{
    public async Task<string> ComputeAsync(string filePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        await using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false);
        // Uppercase hex, 64 characters for the 32-byte digest.
        return Convert.ToHexString(hash);
    }
}
