/*
 * Starts the launcher by building its paths and a file logger, attaching the UI crash handler and
 * opening a session marker, then has LauncherBootstrapper build the main window and its view
 * model. After the window is shown, it writes a .healthy signal for each self-update transaction
 * that names this build and this process, and then hands control to the view model's StartAsync.
 * On exit it saves a clean-shutdown time through the view model and completes the session. The
 * paths, logger, session tracker and view model are kept in fields because the crash handler and
 * OnExit read them later.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using WelbeTor.Launcher.App.Bootstrap;
using WelbeTor.Launcher.App.ViewModels;
using WelbeTor.Launcher.Core.Abstractions;
using WelbeTor.Launcher.Core.Models;
using WelbeTor.Launcher.Core.Versioning;
using WelbeTor.Launcher.Infrastructure.Logging;
using WelbeTor.Launcher.Infrastructure.Paths;
using WelbeTor.Launcher.Infrastructure.Reliability;
using WelbeTor.Launcher.Updating.Models;

namespace WelbeTor.Launcher.App;

/// <summary>
/// Starts the launcher inside a session, confirms a fresh launcher update to the waiting
/// SelfUpdater, and closes the session on exit.
/// </summary>
public sealed partial class App : Application
{
    private LauncherPaths? _paths;
    private ILauncherLogger? _logger;
    private LauncherSessionTracker? _sessionTracker;
    private MainWindowViewModel? _viewModel;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _paths = new LauncherPaths(AppContext.BaseDirectory);
        _logger = new FileLauncherLogger(_paths.LogDirectory);
        // The handler is attached only after _paths and _logger are set, because it dereferences
        // both with the null-forgiving operator.
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        _sessionTracker = new LauncherSessionTracker(_paths.SessionMarkerFile, _logger);
        // The session is opened before the window is built so that its result, such as whether the
        // previous session ended uncleanly, can go to the bootstrapper. ConfigureAwait(true) keeps
        // the rest of startup on the UI thread.
        var sessionStart = await _sessionTracker.BeginSessionAsync(LauncherVersion.Current).ConfigureAwait(true);

        MainWindow window;
        try
        {
            window = await new LauncherBootstrapper(_paths, _logger).CreateMainWindowAsync(e.Args, sessionStart).ConfigureAwait(true);
        }
        catch (LauncherConfigurationException exception)
        {
            // Only a configuration error is handled here: it is logged, shown to the user and ends
            // the app with exit code 1. OnExit still runs, but it skips the clean-shutdown record
            // because _viewModel is still null.
            await _logger.WriteAsync(LogLevel.Critical, "The launcher configuration is invalid.", exception).ConfigureAwait(true);
            MessageBox.Show(exception.Message, "WELBETOR", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }

        // The cast relies on the bootstrapper setting the window's DataContext to a
        // MainWindowViewModel; any other type throws InvalidCastException.
        _viewModel = (MainWindowViewModel)window.DataContext;
        MainWindow = window;
        window.Show();
        // Health signals are written only after the window is shown, so a swapped-in build
        // confirms itself only once it has reached that point.
        await WriteHealthSignalsAsync(_paths.SelfUpdateDirectory, _logger).ConfigureAwait(true);
        await _viewModel.StartAsync().ConfigureAwait(true);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Run off the UI thread: the dispatcher is stopping, so nothing awaited here may need it.
        Task.Run(async () =>
        {
            // The clean-shutdown time is saved to state first, and the session marker is completed
            // after it.
            if (_viewModel is not null) await _viewModel.RecordCleanShutdownAsync().ConfigureAwait(false);
            if (_sessionTracker is not null) await _sessionTracker.CompleteSessionAsync().ConfigureAwait(false);
        }).GetAwaiter().GetResult();
        base.OnExit(e);
    }

    /// <summary>
    /// The SelfUpdater keeps a swapped-in build only after its transaction's .healthy file names
    /// this process. The transactions are read from disk, not from startup arguments, because the
    /// elevated restart passes none.
    /// </summary>
    private static async Task WriteHealthSignalsAsync(string selfUpdateDirectory, ILauncherLogger logger)
    {
        var transactionsDirectory = Path.Combine(selfUpdateDirectory, "Transactions");
        if (!Directory.Exists(transactionsDirectory)) return;

        // Each transaction file is handled on its own, so a bad or unreadable file is logged and
        // the next file is still tried.
        foreach (var file in Directory.EnumerateFiles(transactionsDirectory, "*.json"))
        {
            try
            {
                SelfUpdateTransaction? transaction;
                await using (var stream = File.OpenRead(file))
                {
                    transaction = await JsonSerializer.DeserializeAsync<SelfUpdateTransaction>(stream, SelfUpdateJson.Options).ConfigureAwait(true);
                }

                // A transaction is confirmed only when its NewVersion parses and equals this
                // build's version and its TargetExecutable, made absolute, matches this process's
                // path ignoring case. For example, NewVersion "2.1.0" while this build is 2.0.0 is
                // skipped.
                if (transaction is null
                    || !Version.TryParse(transaction.NewVersion, out var newVersion)
                    || newVersion != LauncherVersion.Current
                    || !string.Equals(Path.GetFullPath(transaction.TargetExecutable), Environment.ProcessPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var signal = new SelfUpdateHealthSignal
                {
                    SchemaVersion = 1,
                    TransactionId = transaction.TransactionId,
                    LauncherVersion = LauncherVersion.Current.ToString(),
                    ProcessId = Environment.ProcessId,
                    ReportedUtc = DateTimeOffset.UtcNow
                };
                var signalFile = Path.Combine(transactionsDirectory, transaction.TransactionId + ".healthy");
                // The signal is written to a .tmp file and then moved over the final name, so the
                // .healthy file appears complete in one step and a later start replaces it.
                await File.WriteAllTextAsync(signalFile + ".tmp", JsonSerializer.Serialize(signal, SelfUpdateJson.Options)).ConfigureAwait(true);
                File.Move(signalFile + ".tmp", signalFile, overwrite: true);
                await logger.WriteAsync(LogLevel.Information, $"Self-update health signal written for transaction {transaction.TransactionId}.").ConfigureAwait(true);
            }
            catch (Exception exception)
            {
                await logger.WriteAsync(LogLevel.Warning, $"No self-update health signal from '{file}'.", exception).ConfigureAwait(true);
            }
        }
    }

    /// <summary>
    /// The process ends after this handler; the report is written synchronously so it exists
    /// for the diagnostics bundle, and the session marker stays so the next start notices.
    /// </summary>
    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // The name combines the UTC time to the second with the process id, so two processes that
        // crash in the same second still get different reports.
        var report = Path.Combine(_paths!.CrashDirectory, $"crash-{DateTimeOffset.UtcNow:yyyyMMdd-HHmmss}-{Environment.ProcessId}.txt");
        File.WriteAllText(report + ".tmp", $"WELBETOR launcher {LauncherVersion.Display}{Environment.NewLine}{DateTimeOffset.UtcNow:O}{Environment.NewLine}{e.Exception}");
        File.Move(report + ".tmp", report, overwrite: true);
        // The log write runs on a pool thread and is waited for, so its awaits don't need the UI
        // dispatcher that this handler is blocking.
        Task.Run(() => _logger!.WriteAsync(LogLevel.Critical, $"Unhandled UI exception; crash report '{report}'.", e.Exception)).GetAwaiter().GetResult();
    }
}
