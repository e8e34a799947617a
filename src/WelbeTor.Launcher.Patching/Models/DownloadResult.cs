namespace WelbeTor.Launcher.Patching.Models;

/// <summary>
/// DownloadedBytes counts only what came over the network, not what a resumed .part already held.
/// </summary>
public sealed record DownloadResult(long DownloadedBytes);
