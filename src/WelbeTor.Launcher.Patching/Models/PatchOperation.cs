namespace WelbeTor.Launcher.Patching.Models;

/// <summary>
/// The stage a progress report belongs to, in the order a run passes through them.
/// </summary>
public enum PatchOperation
{
    LoadingManifest,
    Scanning,
    CheckingCache,
    Downloading,
    VerifyingDownload,
    Extracting,
    VerifyingExtraction,
    Replacing,
    Completed,
    Cancelled,
    Failed,
}
