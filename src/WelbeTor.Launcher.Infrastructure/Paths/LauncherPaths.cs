/*
 * Works out every file and folder location the launcher uses, starting from one installation
 * directory. The config file sits inside the installation, while state, logs, cache, temp,
 * self-update, diagnostics and crash files live under a per-user local application data folder.
 * The constructor computes all paths once and creates the data-side directories, so consumers can
 * use the properties without first checking that those folders exist.
 */
namespace WelbeTor.Launcher.Infrastructure.Paths;

public sealed class LauncherPaths
{
    public LauncherPaths(string installationDirectory)
    {
        // Null, empty and whitespace-only paths are rejected before Path.GetFullPath sees them.
        if (string.IsNullOrWhiteSpace(installationDirectory))
        {
            throw new ArgumentException("Installation directory is required.", nameof(installationDirectory));
        }

        // A relative path resolves against the current working directory, so every path derived
        // below is absolute.
        InstallationDirectory = Path.GetFullPath(installationDirectory);
        ConfigFile = Path.Combine(InstallationDirectory, "config.json");

        // The Create option makes the local application data folder if it is missing, so the paths
        // combined below never start from an absent root.
        var localApplicationData = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create);

        DataDirectory = Path.Combine(localApplicationData, "WELBETOR", "Launcher");
        StateFile = Path.Combine(DataDirectory, "launcher_state.json");
        LogDirectory = Path.Combine(DataDirectory, "Logs");
        CacheDirectory = Path.Combine(DataDirectory, "Cache");
        TempDirectory = Path.Combine(DataDirectory, "Temp");
        SelfUpdateDirectory = Path.Combine(DataDirectory, "SelfUpdate");
        SelfUpdateLogFile = Path.Combine(LogDirectory, "self-updater.log");
        NewsCacheFile = Path.Combine(DataDirectory, "news_cache.json");
        DiagnosticsDirectory = Path.Combine(DataDirectory, "Diagnostics");
        CrashDirectory = Path.Combine(DataDirectory, "Crashes");
        SessionMarkerFile = Path.Combine(DataDirectory, "launcher_session.json");

        // Only directories are created here; files such as StateFile, NewsCacheFile and
        // SessionMarkerFile are left to their users. CreateDirectory does nothing for an existing
        // folder, so constructing this class again on a later run has no extra effect.
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(LogDirectory);
        Directory.CreateDirectory(CacheDirectory);
        Directory.CreateDirectory(TempDirectory);
        Directory.CreateDirectory(SelfUpdateDirectory);
        Directory.CreateDirectory(DiagnosticsDirectory);
        Directory.CreateDirectory(CrashDirectory);
    }

    public string InstallationDirectory { get; }

    public string ConfigFile { get; }

    public string DataDirectory { get; }

    public string StateFile { get; }

    public string LogDirectory { get; }

    public string CacheDirectory { get; }

    public string TempDirectory { get; }

    public string SelfUpdateDirectory { get; }

    public string SelfUpdateLogFile { get; }

    public string NewsCacheFile { get; }

    public string DiagnosticsDirectory { get; }

    public string CrashDirectory { get; }

    public string SessionMarkerFile { get; }
}
