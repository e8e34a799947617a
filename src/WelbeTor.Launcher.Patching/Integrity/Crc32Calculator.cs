/*
 * Computes the standard reflected CRC-32 checksum (polynomial 0xEDB88320) of a file or stream in
 * 128 KB chunks, folding each byte through a 256-entry lookup table. The path overload opens the
 * file for shared sequential reading and hands its stream to the stream overload.
 */
using WelbeTor.Launcher.Patching.Abstractions;

namespace WelbeTor.Launcher.Patching.Integrity;

public sealed class Crc32Calculator : ICrc32Calculator
{
    private const uint InitialValue = 0xFFFF_FFFF;
    /// <summary>
    /// Static, so the table is built once and shared by every call.
    /// </summary>
    private static readonly uint[] Table = CreateTable();

    public async Task<uint> ComputeAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        await using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            options: FileOptions.SequentialScan | FileOptions.Asynchronous);

        return await ComputeAsync(stream, cancellationToken).ConfigureAwait(false);
    }

    public async Task<uint> ComputeAsync(
        Stream stream,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        var buffer = new byte[128 * 1024];
        var crc = InitialValue;

        while (true)
        {
            var read = await stream
                .ReadAsync(buffer.AsMemory(), cancellationToken)
                .ConfigureAwait(false);

            if (read == 0)
                break;

            for (var offset = 0; offset < read; offset++)
            {
                // The low byte of the running value, XORed with the input byte, picks the table
                // entry, and the remaining bits shift right by eight.
                crc = Table[(crc ^ buffer[offset]) & 0xFF] ^ (crc >> 8);
            }
        }

        // The final complement pairs with the all-ones start: an empty stream leaves crc at
        // 0xFFFFFFFF and returns 0.
        return ~crc;
    }

    private static uint[] CreateTable()
    {
        var table = new uint[256];

        for (var index = 0; index < table.Length; index++)
        {
            var value = (uint)index;

            for (var bit = 0; bit < 8; bit++)
            {
                value = (value & 1) != 0
                    ? 0xEDB8_8320 ^ (value >> 1)
                    : value >> 1;
            }

            table[index] = value;
        }

        return table;
    }
}
