using System.Buffers.Binary;
using System.Diagnostics;
using SharpCompress.Common;
using SharpCompress.Compressors.LZMA;
using WelbeTor.Launcher.Patching.Abstractions;
using WelbeTor.Launcher.Patching.Exceptions;
using WelbeTor.Launcher.Patching.Models;

namespace WelbeTor.Launcher.Patching.Compression;

/// <summary>
/// Unpacks "LZMA alone" payloads: 5 property bytes, the uncompressed size as 8 bytes
/// little-endian (-1 when unknown, then the stream ends with a marker), then the LZMA data.
/// </summary>
public sealed class LzmaAloneExtractor : ILzmaAloneExtractor
{
    private const int HeaderLength = 13;

    public async Task<LzmaExtractionResult> ExtractAsync(
        string archiveFile,
        string outputFile,
        long maximumOutputBytes,
        IProgress<LzmaExtractionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        await using var input = new FileStream(
            archiveFile,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous);

        var header = new byte[HeaderLength];
        if (await input.ReadAtLeastAsync(header, HeaderLength, throwOnEndOfStream: false, cancellationToken)
                .ConfigureAwait(false) < HeaderLength)
        {
            throw new PatchArchiveException($"'{archiveFile}' is too short for an LZMA header.");
        }

        var size = BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(5));
        long? declared = size < 0 ? null : size;
        if (declared > maximumOutputBytes)
        {
            throw new PatchArchiveException(
                $"'{archiveFile}' declares {declared:N0} byte(s), more than the {maximumOutputBytes:N0} allowed.");
        }

        long written = 0;
        try
        {
            await using var decoder = new LzmaStream(header[..5], input, input.Length - HeaderLength, size < 0 ? -1 : size);
            await using var output = new FileStream(
                outputFile,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 128 * 1024,
                FileOptions.Asynchronous);

            var buffer = new byte[128 * 1024];
            var stopwatch = Stopwatch.StartNew();
            var lastReport = TimeSpan.Zero;
            int read;
            while ((read = await decoder.ReadAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false)) > 0)
            {
                written += read;
                if (written > maximumOutputBytes)
                {
                    throw new PatchArchiveException(
                        $"'{archiveFile}' unpacks to more than the {maximumOutputBytes:N0} byte(s) allowed.");
                }

                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);

                // Reports are spaced out so large files do not flood the UI.
                if (stopwatch.Elapsed - lastReport >= TimeSpan.FromMilliseconds(250))
                {
                    lastReport = stopwatch.Elapsed;
                    progress?.Report(new LzmaExtractionProgress(written, declared, Percent(written, declared)));
                }
            }
        }
        catch (SharpCompressException exception)
        {
            throw new PatchArchiveException($"'{archiveFile}' is truncated or corrupt.", exception);
        }

        if (declared is not null && written != declared)
        {
            throw new PatchArchiveException(
                $"'{archiveFile}' unpacked to {written:N0} byte(s); its header declares {declared:N0}.");
        }

        progress?.Report(new LzmaExtractionProgress(written, declared, 100));
        return new LzmaExtractionResult(written, declared);
    }

    private static double Percent(long written, long? declared) =>
        declared > 0 ? Math.Min(100, written * 100.0 / declared.Value) : 0;
}
