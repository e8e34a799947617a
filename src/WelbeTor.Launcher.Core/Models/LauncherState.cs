using System.Text.Json.Serialization;
namespace WelbeTor.Launcher.Core.Models;

/// <summary>
/// Durable local launcher state used for integrity cache and recovery decisions.
/// </summary>
public sealed class LauncherState
{
    /// <summary>Gets or sets the persisted state schema version.</summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; set; } = 5;

    /// <summary>Gets or sets the installed launcher version.</summary>
    [JsonPropertyName("installedLauncherVersion")]
    public string InstalledLauncherVersion { get; set; } = "1.0.0";

    /// <summary>Gets or sets the time of the last successful update.</summary>
    [JsonPropertyName("lastSuccessfulUpdateUtc")]
    public DateTimeOffset? LastSuccessfulUpdateUtc { get; set; }

    /// <summary>Gets or sets the time of the last full verification pass.</summary>
    [JsonPropertyName("lastVerificationUtc")]
    public DateTimeOffset? LastVerificationUtc { get; set; }

    /// <summary>Gets or sets the time of the last successful game launch.</summary>
    [JsonPropertyName("lastLaunchUtc")]
    public DateTimeOffset? LastLaunchUtc { get; set; }

    /// <summary>Gets or sets the time of the last remote launcher self-update manifest check.</summary>
    [JsonPropertyName("lastSelfUpdateCheckUtc")]
    public DateTimeOffset? LastSelfUpdateCheckUtc { get; set; }

    /// <summary>Gets or sets the time of the last successfully staged or installed launcher self-update.</summary>
    [JsonPropertyName("lastSuccessfulSelfUpdateUtc")]
    public DateTimeOffset? LastSuccessfulSelfUpdateUtc { get; set; }

    /// <summary>Gets or sets the time of the last rejected launcher self-update attempt.</summary>
    [JsonPropertyName("lastFailedSelfUpdateUtc")]
    public DateTimeOffset? LastFailedSelfUpdateUtc { get; set; }

    /// <summary>Gets or sets the remote launcher version last rejected during startup self-update.</summary>
    [JsonPropertyName("lastFailedRemoteLauncherVersion")]
    public string? LastFailedRemoteLauncherVersion { get; set; }

    /// <summary>Gets or sets the remote launcher executable hash last rejected during startup self-update.</summary>
    [JsonPropertyName("lastFailedRemoteLauncherSha256")]
    public string? LastFailedRemoteLauncherSha256 { get; set; }

    /// <summary>Gets or sets the last observed updater executable entity tag.</summary>
    [JsonPropertyName("lastKnownUpdaterETag")]
    public string? LastKnownUpdaterETag { get; set; }

    /// <summary>Gets or sets the last observed updater executable modification time.</summary>
    [JsonPropertyName("lastKnownUpdaterLastModifiedUtc")]
    public DateTimeOffset? LastKnownUpdaterLastModifiedUtc { get; set; }

    /// <summary>Gets or sets the last observed updater executable length.</summary>
    [JsonPropertyName("lastKnownUpdaterContentLength")]
    public long? LastKnownUpdaterContentLength { get; set; }

    /// <summary>Gets or sets the remote launcher version corresponding to the last updater probe.</summary>
    [JsonPropertyName("lastKnownRemoteLauncherVersion")]
    public string? LastKnownRemoteLauncherVersion { get; set; }

    /// <summary>Gets or sets the remote launcher executable hash corresponding to the last updater probe.</summary>
    [JsonPropertyName("lastKnownRemoteLauncherSha256")]
    public string? LastKnownRemoteLauncherSha256 { get; set; }

    /// <summary>Gets or sets the last personalized news refresh time.</summary>
    [JsonPropertyName("lastNewsRefreshUtc")]
    public DateTimeOffset? LastNewsRefreshUtc { get; set; }

    /// <summary>Gets or sets the last accepted personalized news source label.</summary>
    [JsonPropertyName("lastNewsSource")]
    public string? LastNewsSource { get; set; }

    /// <summary>Gets or sets the selected launcher language code, such as en or ru.</summary>
    [JsonPropertyName("preferredLanguage")]
    public string PreferredLanguage { get; set; } = "en";

    /// <summary>Gets or sets whether the launcher prominently displays player news.</summary>
    [JsonPropertyName("newsEnabled")]
    public bool NewsEnabled { get; set; } = true;

    /// <summary>Gets or sets whether managed game download and preparation starts without player confirmation.</summary>
    [JsonPropertyName("backgroundUpdateEnabled")]
    public bool BackgroundUpdateEnabled { get; set; } = true;

    /// <summary>Gets or sets whether launcher-only manifest releases install without player confirmation.</summary>
    [JsonPropertyName("automaticLauncherUpdatesEnabled")]
    public bool AutomaticLauncherUpdatesEnabled { get; set; } = true;

    /// <summary>Gets or sets whether the launcher minimizes after accepting a game launch.</summary>
    [JsonPropertyName("minimizeAfterGameLaunch")]
    public bool MinimizeAfterGameLaunch { get; set; }

    /// <summary>Gets or sets whether launcher visual effects must be simplified.</summary>
    [JsonPropertyName("reducedMotionEnabled")]
    public bool ReducedMotionEnabled { get; set; }

    /// <summary>Gets or sets the number of concurrent patch downloads.</summary>
    [JsonPropertyName("maxParallelDownloads")]
    public int MaxParallelDownloads { get; set; } = 4;

    /// <summary>Gets or sets when the current launcher session began.</summary>
    [JsonPropertyName("lastSessionStartedUtc")]
    public DateTimeOffset? LastSessionStartedUtc { get; set; }

    /// <summary>Gets or sets when the launcher last completed a clean shutdown.</summary>
    [JsonPropertyName("lastCleanShutdownUtc")]
    public DateTimeOffset? LastCleanShutdownUtc { get; set; }

    /// <summary>Gets or sets when the player last produced a diagnostic bundle.</summary>
    [JsonPropertyName("lastDiagnosticBundleUtc")]
    public DateTimeOffset? LastDiagnosticBundleUtc { get; set; }
}
