/*
 * Mutable record linking a running launcher's process id and version to an update transaction id.
 */
namespace WelbeTor.Launcher.Updating.Models;

public sealed class SelfUpdateHealthSignal
{
    public int SchemaVersion { get; set; }
    public string TransactionId { get; set; } = string.Empty;
    public string LauncherVersion { get; set; } = string.Empty;
    public int ProcessId { get; set; }
    public DateTimeOffset ReportedUtc { get; set; }
}
