namespace WelbeTor.Launcher.Patching.Models;

/// <summary>
/// DeclaredOutputBytes is null when the archive header leaves the size unknown.
/// </summary>
public sealed record LzmaExtractionProgress(long BytesWritten, long? DeclaredOutputBytes, double Percent);
