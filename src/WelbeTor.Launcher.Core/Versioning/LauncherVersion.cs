using System.Reflection;

namespace WelbeTor.Launcher.Core.Versioning;

/// <summary>
/// Resolves the launcher product version from assembly metadata.
/// </summary>
public static class LauncherVersion
{
    /// <summary>
    /// Used when there is no entry assembly or it carries no version, so Current never returns
    /// null.
    /// </summary>
    private static readonly Version FallbackVersion = new(0, 4, 0, 0);

    /// <summary>
    /// Gets the current launcher assembly version.
    /// </summary>
    public static Version Current => Assembly.GetEntryAssembly()?.GetName().Version ?? FallbackVersion;

    /// <summary>
    /// Gets a compact human-readable launcher version.
    /// </summary>
    public static string Display => Format(Current);

    /// <summary>
    /// Formats a version without exposing the fourth assembly revision.
    /// </summary>
    public static string Format(Version version)
    {
        ArgumentNullException.ThrowIfNull(version);
        return version.Build < 0
            ? $"{version.Major}.{version.Minor}"
            : $"{version.Major}.{version.Minor}.{version.Build}";
    }
}
