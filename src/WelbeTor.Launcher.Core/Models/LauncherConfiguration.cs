using System.Linq;
using System.Text.Json.Serialization;
namespace WelbeTor.Launcher.Core.Models;

/// <summary>
/// Strongly typed server-side launcher configuration.
/// </summary>
public sealed class LauncherConfiguration
{
    /// <summary>Gets or sets the launcher title.</summary>
    [JsonPropertyName("Title")]
    public string Title { get; init; } = string.Empty;

    /// <summary>Gets or sets the patch list URL.</summary>
    [JsonPropertyName("PatchList")]
    public string PatchList { get; init; } = string.Empty;

    /// <summary>Gets or sets the game executable path relative to the launcher.</summary>
    [JsonPropertyName("Game")]
    public string Game { get; init; } = string.Empty;

    /// <summary>Gets or sets the separate updater executable URL.</summary>
    [JsonPropertyName("Updater")]
    public string Updater { get; init; } = string.Empty;

    /// <summary>Gets or sets the updater executable path relative to the launcher root.</summary>
    [JsonPropertyName("SelfUpdater")]
    public string SelfUpdater { get; init; } = "Updater/WELBETOR.SelfUpdater.exe";

    /// <summary>Gets or sets the required certificate thumbprint for signed updater payloads.</summary>
    [JsonPropertyName("TrustedPublisherThumbprint")]
    public string TrustedPublisherThumbprint { get; init; } = string.Empty;

    /// <summary>Gets or sets whether the launcher accepts only cryptographically signed updater binaries.</summary>
    [JsonPropertyName("RequireSignedUpdater")]
    public bool RequireSignedUpdater { get; init; }

    /// <summary>Gets or sets optional command-line arguments.</summary>
    [JsonPropertyName("GameArguments")]
    public string GameArguments { get; init; } = string.Empty;

    /// <summary>Gets or sets the optional news feed URL.</summary>
    [JsonPropertyName("NewsFeed")]
    public string NewsFeed { get; init; } = string.Empty;

    /// <summary>Gets or sets the preferred news feed format: auto, json, rss, atom or wordpress.</summary>
    [JsonPropertyName("NewsFormat")]
    public string NewsFormat { get; init; } = "auto";

    /// <summary>Gets or sets the maximum number of news entries rendered by the launcher.</summary>
    [JsonPropertyName("NewsMaxItems")]
    public int NewsMaxItems { get; init; } = 6;

    /// <summary>Gets or sets the cache lifetime for launcher news in hours.</summary>
    [JsonPropertyName("NewsCacheHours")]
    public int NewsCacheHours { get; init; } = 6;

    /// <summary>Gets or sets the individual launcher feed timeout in seconds.</summary>
    [JsonPropertyName("NewsTimeoutSeconds")]
    public int NewsTimeoutSeconds { get; init; } = 8;

    /// <summary>Gets or sets the website URL.</summary>
    [JsonPropertyName("Website")]
    public string Website { get; init; } = string.Empty;

    /// <summary>Gets or sets the Discord URL.</summary>
    [JsonPropertyName("Discord")]
    public string Discord { get; init; } = string.Empty;

    /// <summary>
    /// Validates required configuration values before any launcher actions use them.
    /// </summary>
    /// <exception cref="LauncherConfigurationException">A required value is absent or malformed.</exception>
    public void Validate()
    {
        // Each check throws on the first failure, so only the earliest invalid value is reported.
        // The order of these calls decides which error a misconfiguration surfaces.
        EnsureNotEmpty(Title, nameof(Title));
        EnsureHttpUri(PatchList, nameof(PatchList));
        EnsureHttpUri(Updater, nameof(Updater));
        EnsureHttpUri(Website, nameof(Website));
        EnsureHttpUri(Discord, nameof(Discord));
        // The news feed may be empty or whitespace. If present, it must still be an absolute HTTP
        // or HTTPS URL.
        EnsureOptionalHttpUri(NewsFeed, nameof(NewsFeed));
        EnsureSafeRelativePath(Game, nameof(Game));
        EnsureSafeArguments(GameArguments, nameof(GameArguments));
        EnsureNewsFormat(NewsFormat);
        // The ranges are inclusive: 1–12 items, 1–168 cache hours (one week), and 2–30 seconds of
        // timeout.
        EnsureRange(NewsMaxItems, 1, 12, nameof(NewsMaxItems));
        EnsureRange(NewsCacheHours, 1, 168, nameof(NewsCacheHours));
        EnsureRange(NewsTimeoutSeconds, 2, 30, nameof(NewsTimeoutSeconds));
        EnsureSafeRelativePath(SelfUpdater, nameof(SelfUpdater));
        // This runs after the generic path check, so a rooted or traversing value fails with the
        // more general message first.
        EnsureFixedSelfUpdaterPath(SelfUpdater);
        // An empty or whitespace-only thumbprint passes validation here.
        EnsureThumbprint(TrustedPublisherThumbprint, nameof(TrustedPublisherThumbprint));
    }

    private static void EnsureNotEmpty(string value, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new LauncherConfigurationException($"Configuration value '{propertyName}' is required.");
    }

    private static void EnsureHttpUri(string value, string propertyName)
    {
        // Whitespace-only input fails as missing rather than as malformed.
        EnsureNotEmpty(value, propertyName);
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new LauncherConfigurationException($"Configuration value '{propertyName}' must be an absolute HTTP or HTTPS URL.");
    }

    private static void EnsureOptionalHttpUri(string? value, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(value))
            return;

        EnsureHttpUri(value, propertyName);
    }

    private static void EnsureSafeArguments(string value, string propertyName)
    {
        // Only the length and NUL characters are checked. Any other content is accepted as is, and
        // empty arguments are allowed.
        if (value.Length > 2048 || value.Contains('\0'))
            throw new LauncherConfigurationException($"Configuration value '{propertyName}' is too long or contains an invalid character.");
    }

    private static void EnsureNewsFormat(string value)
    {
        // Matching is trimmed and case-insensitive, so " RSS " is accepted. Null is treated as
        // empty and rejected.
        string normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        if (normalized is not ("auto" or "json" or "rss" or "atom" or "wordpress"))
            throw new LauncherConfigurationException("Configuration value 'NewsFormat' must be auto, json, rss, atom or wordpress.");
    }

    private static void EnsureRange(int value, int minimum, int maximum, string propertyName)
    {
        if (value < minimum || value > maximum)
            throw new LauncherConfigurationException($"Configuration value '{propertyName}' must be between {minimum} and {maximum}.");
    }

    private static void EnsureSafeRelativePath(string value, string propertyName)
    {
        EnsureNotEmpty(value, propertyName);
        if (Path.IsPathRooted(value))
            throw new LauncherConfigurationException($"Configuration value '{propertyName}' must be relative to the launcher directory.");

        // Both separators are normalized and empty segments dropped, so "Bin//Game.exe" yields two
        // parts.
        string[] parts = value.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // This rejects "." and ".." segments and any colon, which would allow drive-relative or
        // stream paths. For example, "..\\x.exe" and "C:x.exe" both fail.
        if (parts.Length == 0 || parts.Any(part => part is "." or ".." || part.Contains(':')))
            throw new LauncherConfigurationException($"Configuration value '{propertyName}' contains an unsafe relative path.");
    }

    private static void EnsureFixedSelfUpdaterPath(string value)
    {
        // Separators and surrounding slashes are ignored, and case is ignored.
        // "/updater\\welbetor.selfupdater.exe/" is accepted.
        if (!string.Equals(value.Replace('\\', '/').Trim('/'), "Updater/WELBETOR.SelfUpdater.exe", StringComparison.OrdinalIgnoreCase))
            throw new LauncherConfigurationException("Configuration value 'SelfUpdater' must be 'Updater/WELBETOR.SelfUpdater.exe'.");
    }

    private static void EnsureThumbprint(string value, string propertyName)
    {
        string normalized = NormalizeThumbprint(value);
        if (normalized.Length == 0)
            return;
        // A thumbprint must be 40 hex digits (SHA-1) or 64 (SHA-256). Both upper and lower case
        // are allowed.
        if ((normalized.Length != 40 && normalized.Length != 64) || normalized.Any(character => !Uri.IsHexDigit(character)))
            throw new LauncherConfigurationException($"Configuration value '{propertyName}' must be an SHA-1 or SHA-256 certificate thumbprint.");
    }

    /// <summary>
    /// All whitespace is removed, not just at the ends: "AB CD 12" becomes "ABCD12". Null becomes
    /// an empty string.
    /// </summary>
    private static string NormalizeThumbprint(string? value)
        => new((value ?? string.Empty).Where(character => !char.IsWhiteSpace(character)).ToArray());
}
