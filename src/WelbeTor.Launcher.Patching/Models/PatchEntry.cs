namespace WelbeTor.Launcher.Patching.Models;

/// <summary>
/// One archive element of patchlist.xml: Checksum is the payload's CRC32, OriginalChecksum and
/// OriginalSize those of the installed file.
/// </summary>
public sealed record PatchEntry(string FileName, string Checksum, string OriginalChecksum, long OriginalSize)
{
    /// <summary>The server keeps each payload beside patchlist.xml under the file's name plus .lzma.</summary>
    public string CompressedFileName => FileName + ".lzma";
}
