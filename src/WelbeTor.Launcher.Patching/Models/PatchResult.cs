/*
 * Immutable summary of a patch run; WasAlreadyCurrent is true when no manifest file needed
 * updating.
 */
namespace WelbeTor.Launcher.Patching.Models;

public sealed record PatchResult(
    int ManifestFiles,
    int FilesNeedingUpdate,
    int UpdatedFiles,
    int VerifiedFiles,
    long DownloadedBytes,
    TimeSpan Duration)
{
    public bool WasAlreadyCurrent => FilesNeedingUpdate == 0;
}
