/*
 * Builds the launcher's main window for one installation directory. It loads configuration and
 * saved state, applies the preferred language, reconciles self-update bookkeeping with the running
 * version, applies the motion setting and saves the state before any network component is created.
 * It then builds one shared HttpClient and wires it into the news, patch and self-update services.
 * Finally it resolves the launcher and self-updater executable paths and hands everything to the
 * main window's view model. Every await resumes on the captured context, so the WPF window and
 * application resources are touched on the calling thread.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Windows;
using WelbeTor.Launcher.App.Accessibility;
using WelbeTor.Launcher.App.ViewModels;
using WelbeTor.Launcher.Core.Abstractions;
using WelbeTor.Launcher.Core.Models;
using WelbeTor.Launcher.Core.Versioning;
using WelbeTor.Launcher.Infrastructure.Configuration;
using WelbeTor.Launcher.Infrastructure.Diagnostics;
using WelbeTor.Launcher.Infrastructure.Game;
using WelbeTor.Launcher.Infrastructure.Logging;
using WelbeTor.Launcher.Infrastructure.Maintenance;
using WelbeTor.Launcher.Infrastructure.News;
using WelbeTor.Launcher.Infrastructure.Paths;
using WelbeTor.Launcher.Infrastructure.Shell;
using WelbeTor.Launcher.Infrastructure.State;
using WelbeTor.Launcher.Patching.Compression;
using WelbeTor.Launcher.Patching.Download;
using WelbeTor.Launcher.Patching.Engine;
using WelbeTor.Launcher.Patching.Files;
using WelbeTor.Launcher.Patching.Integrity;
using WelbeTor.Launcher.Patching.Manifest;
using WelbeTor.Launcher.Updating.Network;
using WelbeTor.Launcher.Updating.Process;
using WelbeTor.Launcher.Updating.Security;

namespace WelbeTor.Launcher.App.Bootstrap;

public sealed class LauncherBootstrapper
{
    private readonly LauncherPaths _paths;
    private readonly ILauncherLogger _logger;

    /// <summary>
    /// With only a directory, the launcher uses the default paths layout and a file logger in that
    /// layout's log directory.
    /// </summary>
    public LauncherBootstrapper(string installationDirectory) : this(new LauncherPaths(installationDirectory), null)
    {
    }

    public LauncherBootstrapper(LauncherPaths paths, ILauncherLogger? logger)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        // A null logger is replaced by a file logger, so _logger is never null after construction.
        _logger = logger ?? new FileLauncherLogger(_paths.LogDirectory);
    }

    public async Task<MainWindow> CreateMainWindowAsync(
        IReadOnlyList<string>? startupArguments = null,
        LauncherSessionStartResult? sessionStart = null,
        CancellationToken cancellationToken = default)
    {
        ILauncherConfigurationProvider configurationProvider = new JsonLauncherConfigurationProvider(_paths.ConfigFile, _logger);
        ILauncherStateStore stateStore = new JsonLauncherStateStore(_paths.StateFile, _logger);
        var externalLinkService = new ExternalLinkService(_logger);
        var gameProcessLauncher = new GameProcessLauncher(_paths.InstallationDirectory, _logger);

        // Configuration and state must both be loaded before anything below, because the language,
        // version bookkeeping and self-updater path all read from them.
        var configuration = await configurationProvider.LoadAsync(cancellationToken).ConfigureAwait(true);
        var state = await stateStore.LoadAsync(cancellationToken).ConfigureAwait(true);

        var localizationService = new Localization.JsonLocalizationService(
            Path.Combine(_paths.InstallationDirectory, "Assets", "Localization"),
            _logger);
        await localizationService.ApplyAsync(state.PreferredLanguage, cancellationToken).ConfigureAwait(true);

        var currentVersion = LauncherVersion.Current;
        var currentVersionText = LauncherVersion.Format(currentVersion);
        // When the recorded launcher version differs from the running one, a stored version below
        // the current one counts as a completed self-update. For example, stored 1.2 with current
        // 1.3 records a success and clears the failure record. A newer, missing or unparseable
        // stored value only has its text replaced.
        if (!string.Equals(state.InstalledLauncherVersion, currentVersionText, StringComparison.OrdinalIgnoreCase))
        {
            if (Version.TryParse(state.InstalledLauncherVersion, out var installed) && installed < currentVersion)
            {
                state.LastSuccessfulSelfUpdateUtc = DateTimeOffset.UtcNow;
                state.LastFailedSelfUpdateUtc = null;
                state.LastFailedRemoteLauncherVersion = null;
                state.LastFailedRemoteLauncherSha256 = null;
            }

            state.InstalledLauncherVersion = currentVersionText;
        }

        // A failed remote version that is not newer than the running one is stale. For example, a
        // failed 1.3 with current 1.3 clears the record. A null or unparseable value leaves it
        // untouched.
        if (Version.TryParse(state.LastFailedRemoteLauncherVersion, out var failedVersion) && failedVersion <= currentVersion)
        {
            state.LastFailedSelfUpdateUtc = null;
            state.LastFailedRemoteLauncherVersion = null;
            state.LastFailedRemoteLauncherSha256 = null;
        }

        // The schema version only rises: 3 becomes 5, while 6 stays 6.
        state.SchemaVersion = Math.Max(state.SchemaVersion, 5);
        state.LastSessionStartedUtc = DateTimeOffset.UtcNow;
        // When Windows client-area animations are off, reduced motion is forced on. The flag is
        // never switched off here, so a user's own choice survives.
        if (!System.Windows.SystemParameters.ClientAreaAnimation)
        {
            state.ReducedMotionEnabled = true;
        }

        MotionPreferenceService.Apply(state.ReducedMotionEnabled);
        // Saving happens after every state change above, so the version bookkeeping, session start
        // time and motion flag are stored before the window exists.
        await stateStore.SaveAsync(state, cancellationToken).ConfigureAwait(true);

        // One client is shared by the news, manifest, download and self-update components.
        var httpClient = new HttpClient(new SocketsHttpHandler
        {
            AutomaticDecompression = DecompressionMethods.None,
            MaxConnectionsPerServer = 8,
            ConnectTimeout = TimeSpan.FromSeconds(15),
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            PooledConnectionIdleTimeout = TimeSpan.FromMinutes(2)
        })
        {
            // Disabling the overall timeout stops long downloads from being cut off by
            // HttpClient's default 100 seconds. Only connection setup is bounded, at 15 seconds.
            Timeout = System.Threading.Timeout.InfiniteTimeSpan
        };
        httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("WELBETOR-Launcher/" + currentVersionText);

        INewsService newsService = new CachedWebsiteNewsService(httpClient, _paths.NewsCacheFile, _logger);
        ILauncherMaintenanceService maintenanceService = new LauncherMaintenanceService(
            _paths.InstallationDirectory,
            _paths.CacheDirectory,
            _paths.TempDirectory,
            _paths.LogDirectory,
            _logger);
        ILauncherDiagnosticsService diagnosticsService = new LauncherDiagnosticsService(
            _paths.InstallationDirectory,
            _paths.ConfigFile,
            _paths.StateFile,
            _paths.LogDirectory,
            _paths.CrashDirectory,
            _paths.DiagnosticsDirectory,
            _logger);

        var manifestParser = new LegacyPatchManifestParser();
        var manifestClient = new HttpPatchManifestClient(httpClient, manifestParser, _logger);
        var downloader = new ResumableHttpDownloader(httpClient, _logger);
        var crc32Calculator = new Crc32Calculator();
        var extractor = new LzmaAloneExtractor();
        var replacer = new AtomicFileReplacer();
        var patchEngine = new PatchEngine(manifestClient, downloader, crc32Calculator, extractor, replacer, _logger);
        // The same verifier instance serves both the self-update service and the updater launcher.
        var authenticodeVerifier = new WindowsAuthenticodeVerifier();
        var selfUpdateService = new DirectExecutableSelfUpdateService(httpClient, _logger, authenticodeVerifier);
        var selfUpdaterLauncher = new SelfUpdaterLauncher(_logger, authenticodeVerifier);
        // Falls back to WELBETORLauncher.exe in the installation directory when the process path is
        // unknown.
        var launcherExecutablePath = Environment.ProcessPath ?? Path.Combine(_paths.InstallationDirectory, "WELBETORLauncher.exe");
        // Forward slashes in the configured relative path become platform separators, and
        // GetFullPath normalises the result. For example, "tools/Updater.exe" resolves under the
        // installation directory. An absolute configured path is returned by Path.Combine
        // unchanged.
        var selfUpdaterExecutablePath = Path.GetFullPath(Path.Combine(
            _paths.InstallationDirectory,
            configuration.SelfUpdater.Replace('/', Path.DirectorySeparatorChar)));
        // Arguments beginning with "--self-update-" in any letter case are dropped, so
        // ["--self-update-x", "--foo"] becomes ["--foo"]. A null list becomes empty.
        var userStartupArguments = (startupArguments ?? [])
            .Where(argument => !argument.StartsWith("--self-update-", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        var window = new MainWindow();
        // The minimize callback captures this window, while the close callback shuts down the
        // whole application. A missing session start is replaced by a result of false with two
        // nulls.
        var viewModel = new MainWindowViewModel(
            configuration,
            state,
            stateStore,
            newsService,
            maintenanceService,
            diagnosticsService,
            localizationService,
            externalLinkService,
            gameProcessLauncher,
            patchEngine,
            selfUpdateService,
            selfUpdaterLauncher,
            _logger,
            currentVersion,
            launcherExecutablePath,
            selfUpdaterExecutablePath,
            _paths.SelfUpdateDirectory,
            _paths.SelfUpdateLogFile,
            userStartupArguments,
            _paths.InstallationDirectory,
            _paths.CacheDirectory,
            sessionStart ?? new LauncherSessionStartResult(false, null, null),
            minimizeWindow: () => window.WindowState = WindowState.Minimized,
            closeWindow: () => Application.Current.Shutdown());

        // The window is returned without being shown, so the caller decides when to display it.
        window.DataContext = viewModel;
        await _logger.WriteAsync(LogLevel.Information, "Launcher bootstrap completed.", null, cancellationToken).ConfigureAwait(true);
        return window;
    }
}
