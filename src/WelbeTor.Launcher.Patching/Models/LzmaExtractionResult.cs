/*
 * Immutable record pairing BytesWritten with a DeclaredOutputBytes that may be null.
 */
namespace WelbeTor.Launcher.Patching.Models;

public sealed record LzmaExtractionResult(long BytesWritten, long? DeclaredOutputBytes);
