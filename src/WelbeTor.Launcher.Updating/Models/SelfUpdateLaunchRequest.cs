/*
 * Inputs for starting the self-updater: the prepared check result, the executable and log paths,
 * restart arguments and signing rules. Health checking defaults to 12 seconds and restart
 * arguments to none.
 */
namespace WelbeTor.Launcher.Updating.Models;

public sealed class SelfUpdateLaunchRequest
{
    public required SelfUpdateCheckResult PreparedUpdate { get; init; }
    public required string CurrentExecutablePath { get; init; }
    public required string SelfUpdaterExecutablePath { get; init; }
    public required string WorkingDirectory { get; init; }
    public required string LogFile { get; init; }
    public IReadOnlyList<string> RestartArguments { get; init; } = Array.Empty<string>();
    public int HealthCheckSeconds { get; init; } = 12;
    public bool RequireSignedUpdater { get; init; }
    public string? TrustedPublisherThumbprint { get; init; }
}
