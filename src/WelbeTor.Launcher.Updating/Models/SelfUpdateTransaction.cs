/*
 * Mutable description of one update: target and staged executables, expected hash, size and
 * version, restart arguments, parent process id and creation time. Public setters and a
 * parameterless constructor let System.Text.Json fill it; HealthCheckSeconds defaults to 12.
 */
namespace WelbeTor.Launcher.Updating.Models;

public sealed class SelfUpdateTransaction
{
    public int SchemaVersion { get; set; }
    public string TransactionId { get; set; } = string.Empty;
    public string TargetExecutable { get; set; } = string.Empty;
    public string StagedExecutable { get; set; } = string.Empty;
    public string WorkingDirectory { get; set; } = string.Empty;
    public string LogFile { get; set; } = string.Empty;
    public string ExpectedSha256 { get; set; } = string.Empty;
    public long ExpectedSize { get; set; }
    public string NewVersion { get; set; } = string.Empty;
    public string[] RestartArguments { get; set; } = Array.Empty<string>();
    public int HealthCheckSeconds { get; set; } = 12;
    public int ParentProcessId { get; set; }
    public DateTimeOffset CreatedUtc { get; set; }
}
