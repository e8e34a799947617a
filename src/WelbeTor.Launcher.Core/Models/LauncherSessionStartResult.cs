namespace WelbeTor.Launcher.Core.Models;

/// <summary>
/// Describes the outcome of launcher startup session reconciliation.
/// </summary>
public sealed record LauncherSessionStartResult(
    bool PreviousSessionWasUnclean,
    DateTimeOffset? PreviousSessionStartedUtc,
    int? PreviousProcessId);
