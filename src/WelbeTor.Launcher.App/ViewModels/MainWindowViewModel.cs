/*
 * Holds the user's LauncherState, exposes its settings as bound properties and saves it through
 * the state store after each change or finished job. StartAsync runs the startup sequence: it
 * checks for a launcher update and may install it, loads news, summarises storage and optionally
 * patches the game. Commands wrap patching, launching the game, opening links, clearing the cache
 * and building diagnostics; their failures go through TryAsync or a local catch into
 * ReportFailureAsync, which logs them and writes StatusText. The fields _isPatching, _canPlay and
 * _pendingUpdate gate the commands, and changes to them are followed by NotifyCanExecuteChanged.
 * Every await uses ConfigureAwait(true), so work started on the UI thread touches the bound
 * properties and News there.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using WelbeTor.Launcher.App.Accessibility;
using WelbeTor.Launcher.App.Localization;
using WelbeTor.Launcher.Core.Abstractions;
using WelbeTor.Launcher.Core.Models;
using WelbeTor.Launcher.Core.Mvvm;
using WelbeTor.Launcher.Patching.Abstractions;
using WelbeTor.Launcher.Patching.Models;
using WelbeTor.Launcher.Updating.Abstractions;
using WelbeTor.Launcher.Updating.Exceptions;
using WelbeTor.Launcher.Updating.Models;

namespace WelbeTor.Launcher.App.ViewModels;

/// <summary>
/// Joins the launcher's services to the main window; every failure is logged and becomes status
/// text, so none ends the program.
/// </summary>
public sealed class MainWindowViewModel : ObservableObject
{
    private readonly LauncherConfiguration _configuration;
    private readonly LauncherState _state;
    private readonly ILauncherStateStore _stateStore;
    private readonly INewsService _newsService;
    private readonly ILauncherMaintenanceService _maintenanceService;
    private readonly ILauncherDiagnosticsService _diagnosticsService;
    private readonly ILocalizationService _localizationService;
    private readonly IExternalLinkService _externalLinkService;
    private readonly IGameProcessLauncher _gameProcessLauncher;
    private readonly IPatchEngine _patchEngine;
    private readonly ISelfUpdateService _selfUpdateService;
    private readonly ISelfUpdaterLauncher _selfUpdaterLauncher;
    private readonly ILauncherLogger _logger;
    private readonly Version _currentVersion;
    private readonly string _launcherExecutablePath;
    private readonly string _selfUpdaterExecutablePath;
    private readonly string _selfUpdateDirectory;
    private readonly string _selfUpdateLogFile;
    private readonly IReadOnlyList<string> _userStartupArguments;
    private readonly string _installationDirectory;
    private readonly string _cacheDirectory;
    /// <summary>
    /// Only PreviousSessionWasUnclean is read from this, to show a notice at start.
    /// </summary>
    private readonly LauncherSessionStartResult _sessionStart;
    /// <summary>
    /// The window actions are passed in as delegates; _closeWindow also ends the launcher once a
    /// SelfUpdater has started.
    /// </summary>
    private readonly Action _minimizeWindow;
    private readonly Action _closeWindow;

    private string _notice = string.Empty;
    private string _statusText = string.Empty;
    private double _progressPercent;
    private string _speedText = string.Empty;
    private string _filesText = string.Empty;
    private string _storageText = string.Empty;
    private string _diagnosticsText = string.Empty;
    private bool _isPatching;
    private bool _canPlay;
    /// <summary>
    /// Set once a SelfUpdater has started, so StartAsync skips its remaining jobs while the window
    /// closes.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// The last check result that reported an update; InstallLauncherUpdateCommand is enabled only
    /// while this is set.
    /// </summary>
    private SelfUpdateCheckResult? _pendingUpdate;
    private NewsArticle? _selectedArticle;
    /// <summary>
    /// The token source of the running patch, which CancelCommand cancels; it is null while no
    /// patch runs.
    /// </summary>
    private CancellationTokenSource? _patchCancellation;

    public MainWindowViewModel(
        LauncherConfiguration configuration,
        LauncherState state,
        ILauncherStateStore stateStore,
        INewsService newsService,
        ILauncherMaintenanceService maintenanceService,
        ILauncherDiagnosticsService diagnosticsService,
        ILocalizationService localizationService,
        IExternalLinkService externalLinkService,
        IGameProcessLauncher gameProcessLauncher,
        IPatchEngine patchEngine,
        ISelfUpdateService selfUpdateService,
        ISelfUpdaterLauncher selfUpdaterLauncher,
        ILauncherLogger logger,
        Version currentVersion,
        string launcherExecutablePath,
        string selfUpdaterExecutablePath,
        string selfUpdateDirectory,
        string selfUpdateLogFile,
        IReadOnlyList<string> userStartupArguments,
        string installationDirectory,
        string cacheDirectory,
        LauncherSessionStartResult sessionStart,
        Action minimizeWindow,
        Action closeWindow)
    {
        // Every argument is required; a null throws ArgumentNullException before any command is
        // created.
        _configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        _state = state ?? throw new ArgumentNullException(nameof(state));
        _stateStore = stateStore ?? throw new ArgumentNullException(nameof(stateStore));
        _newsService = newsService ?? throw new ArgumentNullException(nameof(newsService));
        _maintenanceService = maintenanceService ?? throw new ArgumentNullException(nameof(maintenanceService));
        _diagnosticsService = diagnosticsService ?? throw new ArgumentNullException(nameof(diagnosticsService));
        _localizationService = localizationService ?? throw new ArgumentNullException(nameof(localizationService));
        _externalLinkService = externalLinkService ?? throw new ArgumentNullException(nameof(externalLinkService));
        _gameProcessLauncher = gameProcessLauncher ?? throw new ArgumentNullException(nameof(gameProcessLauncher));
        _patchEngine = patchEngine ?? throw new ArgumentNullException(nameof(patchEngine));
        _selfUpdateService = selfUpdateService ?? throw new ArgumentNullException(nameof(selfUpdateService));
        _selfUpdaterLauncher = selfUpdaterLauncher ?? throw new ArgumentNullException(nameof(selfUpdaterLauncher));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _currentVersion = currentVersion ?? throw new ArgumentNullException(nameof(currentVersion));
        _launcherExecutablePath = launcherExecutablePath ?? throw new ArgumentNullException(nameof(launcherExecutablePath));
        _selfUpdaterExecutablePath = selfUpdaterExecutablePath ?? throw new ArgumentNullException(nameof(selfUpdaterExecutablePath));
        _selfUpdateDirectory = selfUpdateDirectory ?? throw new ArgumentNullException(nameof(selfUpdateDirectory));
        _selfUpdateLogFile = selfUpdateLogFile ?? throw new ArgumentNullException(nameof(selfUpdateLogFile));
        _userStartupArguments = userStartupArguments ?? throw new ArgumentNullException(nameof(userStartupArguments));
        _installationDirectory = installationDirectory ?? throw new ArgumentNullException(nameof(installationDirectory));
        _cacheDirectory = cacheDirectory ?? throw new ArgumentNullException(nameof(cacheDirectory));
        _sessionStart = sessionStart ?? throw new ArgumentNullException(nameof(sessionStart));
        _minimizeWindow = minimizeWindow ?? throw new ArgumentNullException(nameof(minimizeWindow));
        _closeWindow = closeWindow ?? throw new ArgumentNullException(nameof(closeWindow));

        // The can-execute lambdas read the fields each time they are queried, so the buttons
        // change only after NotifyCanExecuteChanged is raised.
        PlayCommand = new AsyncRelayCommand(PlayAsync, () => _canPlay && !_isPatching);
        UpdateCommand = new AsyncRelayCommand(_ => RunPatchAsync(repair: false), () => !_isPatching);
        RepairCommand = new AsyncRelayCommand(_ => RunPatchAsync(repair: true), () => !_isPatching);
        CancelCommand = new RelayCommand(() => _patchCancellation?.Cancel(), () => _isPatching);
        InstallLauncherUpdateCommand = new AsyncRelayCommand(InstallLauncherUpdateAsync, () => _pendingUpdate is not null);
        // A manual refresh forces a reload past the news cache, but LoadNewsAsync still does
        // nothing while news is off.
        RefreshNewsCommand = new AsyncRelayCommand(token => LoadNewsAsync(forceRefresh: true, token));
        // The null-forgiving operator relies on the can-execute check that an article is selected.
        OpenArticleCommand = new AsyncRelayCommand(token => OpenLinkAsync(_selectedArticle!.Link, token), () => _selectedArticle is not null);
        OpenWebsiteCommand = new AsyncRelayCommand(token => OpenLinkAsync(_configuration.Website, token));
        OpenDiscordCommand = new AsyncRelayCommand(token => OpenLinkAsync(_configuration.Discord, token));
        CloseCommand = new RelayCommand(_closeWindow);
        ClearCacheCommand = new AsyncRelayCommand(ClearCacheAsync);
        // Failures to open a folder are shown with the Status.MaintenanceFailed text.
        OpenInstallFolderCommand = new AsyncRelayCommand(token => TryAsync(() => _maintenanceService.OpenInstallationDirectoryAsync(token), "Status.MaintenanceFailed"));
        OpenLogFolderCommand = new AsyncRelayCommand(token => TryAsync(() => _maintenanceService.OpenLogDirectoryAsync(token), "Status.MaintenanceFailed"));
        CreateDiagnosticsCommand = new AsyncRelayCommand(CreateDiagnosticsAsync);
        OpenDiagnosticsFolderCommand = new AsyncRelayCommand(token => TryAsync(() => _diagnosticsService.OpenDiagnosticsDirectoryAsync(token), "Status.DiagnosticsFailed"));
    }

    public string Title => _configuration.Title;

    public ObservableCollection<NewsArticle> News { get; } = [];

    /// <summary>
    /// Only these two codes are offered; ApplyAsync falls back to English for any code that has no
    /// text file.
    /// </summary>
    public IReadOnlyList<string> Languages { get; } = ["en", "ru"];

    /// <summary>
    /// This list matches the 1 to 8 range that MaxParallelDownloads clamps to.
    /// </summary>
    public IReadOnlyList<int> ParallelDownloadChoices { get; } = [1, 2, 3, 4, 5, 6, 7, 8];

    public AsyncRelayCommand PlayCommand { get; }
    public AsyncRelayCommand UpdateCommand { get; }
    public AsyncRelayCommand RepairCommand { get; }
    public RelayCommand CancelCommand { get; }
    public AsyncRelayCommand InstallLauncherUpdateCommand { get; }
    public AsyncRelayCommand RefreshNewsCommand { get; }
    public AsyncRelayCommand OpenArticleCommand { get; }
    public AsyncRelayCommand OpenWebsiteCommand { get; }
    public AsyncRelayCommand OpenDiscordCommand { get; }
    public RelayCommand CloseCommand { get; }
    public AsyncRelayCommand ClearCacheCommand { get; }
    public AsyncRelayCommand OpenInstallFolderCommand { get; }
    public AsyncRelayCommand OpenLogFolderCommand { get; }
    public AsyncRelayCommand CreateDiagnosticsCommand { get; }
    public AsyncRelayCommand OpenDiagnosticsFolderCommand { get; }

    public string Notice { get => _notice; private set => SetProperty(ref _notice, value); }
    public string StatusText { get => _statusText; private set => SetProperty(ref _statusText, value); }
    public double ProgressPercent { get => _progressPercent; private set => SetProperty(ref _progressPercent, value); }
    public string SpeedText { get => _speedText; private set => SetProperty(ref _speedText, value); }
    public string FilesText { get => _filesText; private set => SetProperty(ref _filesText, value); }
    public string StorageText { get => _storageText; private set => SetProperty(ref _storageText, value); }
    public string DiagnosticsText { get => _diagnosticsText; private set => SetProperty(ref _diagnosticsText, value); }

    public NewsArticle? SelectedArticle
    {
        get => _selectedArticle;
        set
        {
            if (SetProperty(ref _selectedArticle, value)) OpenArticleCommand.NotifyCanExecuteChanged();
        }
    }

    public string Language
    {
        get => _state.PreferredLanguage;
        set
        {
            // A null or unchanged language is ignored. The state changes and the change is raised
            // before the texts load, so the choice is saved even if applying the language fails.
            if (value is null || value == _state.PreferredLanguage) return;
            _state.PreferredLanguage = value;
            OnPropertyChanged();
            SaveSetting(() => _localizationService.ApplyAsync(value));
        }
    }

    public bool NewsEnabled
    {
        get => _state.NewsEnabled;
        set
        {
            if (value == _state.NewsEnabled) return;
            _state.NewsEnabled = value;
            OnPropertyChanged();
            // Turning news off empties the list at once. Turning it on loads through the cache,
            // because forceRefresh is false.
            if (!value) News.Clear();
            SaveSetting(value ? () => LoadNewsAsync(forceRefresh: false, CancellationToken.None) : null);
        }
    }

    public bool BackgroundUpdateEnabled
    {
        get => _state.BackgroundUpdateEnabled;
        set
        {
            if (value == _state.BackgroundUpdateEnabled) return;
            _state.BackgroundUpdateEnabled = value;
            OnPropertyChanged();
            SaveSetting();
        }
    }

    public bool AutomaticLauncherUpdatesEnabled
    {
        get => _state.AutomaticLauncherUpdatesEnabled;
        set
        {
            if (value == _state.AutomaticLauncherUpdatesEnabled) return;
            _state.AutomaticLauncherUpdatesEnabled = value;
            OnPropertyChanged();
            SaveSetting();
        }
    }

    public bool MinimizeAfterGameLaunch
    {
        get => _state.MinimizeAfterGameLaunch;
        set
        {
            if (value == _state.MinimizeAfterGameLaunch) return;
            _state.MinimizeAfterGameLaunch = value;
            OnPropertyChanged();
            SaveSetting();
        }
    }

    public bool ReducedMotionEnabled
    {
        get => _state.ReducedMotionEnabled;
        set
        {
            if (value == _state.ReducedMotionEnabled) return;
            _state.ReducedMotionEnabled = value;
            OnPropertyChanged();
            // The motion resources switch immediately, before the setting is saved.
            MotionPreferenceService.Apply(value);
            SaveSetting();
        }
    }

    public int MaxParallelDownloads
    {
        get => _state.MaxParallelDownloads;
        set
        {
            // PatchRunOptions accepts 1 to 8.
            value = Math.Clamp(value, 1, 8);
            // For example, 12 becomes 8 and 0 becomes 1. A clamped value equal to the stored one
            // returns without saving.
            if (value == _state.MaxParallelDownloads) return;
            _state.MaxParallelDownloads = value;
            OnPropertyChanged();
            SaveSetting();
        }
    }

    /// <summary>
    /// The start's jobs in their order; a launcher update that is being installed closes the
    /// window, so nothing after it runs.
    /// </summary>
    public async Task StartAsync()
    {
        // Play is enabled only when the configured game is found; the check is repeated after each
        // patch run.
        _canPlay = _gameProcessLauncher.Exists(_configuration.Game);
        PlayCommand.NotifyCanExecuteChanged();
        if (_sessionStart.PreviousSessionWasUnclean)
        {
            Notice = _localizationService.Get("Status.UncleanSession");
        }

        // The update check comes first. If it starts the SelfUpdater, _closing is set and the next
        // line stops the start sequence.
        await CheckLauncherUpdateAsync(CancellationToken.None).ConfigureAwait(true);
        if (_closing) return;
        await LoadNewsAsync(forceRefresh: false, CancellationToken.None).ConfigureAwait(true);
        // A storage failure is shown with the Status.MaintenanceFailed text instead of ending the
        // start sequence.
        await TryAsync(() => RefreshStorageAsync(CancellationToken.None), "Status.MaintenanceFailed").ConfigureAwait(true);
        // The background patch is a plain update, not a repair, and runs only when the user has
        // enabled it.
        if (_state.BackgroundUpdateEnabled)
        {
            await RunPatchAsync(repair: false).ConfigureAwait(true);
        }
    }

    /// <summary>
    /// Errors from the save are caught by TryAsync and reported, not thrown to OnExit.
    /// </summary>
    public Task RecordCleanShutdownAsync()
    {
        _state.LastCleanShutdownUtc = DateTimeOffset.UtcNow;
        return SaveStateAsync();
    }

    private async Task CheckLauncherUpdateAsync(CancellationToken cancellationToken)
    {
        StatusText = _localizationService.Get("Status.CheckingLauncher");
        try
        {
            // The previous check's ETag, modification time, size, remote version and hash are
            // passed in, along with the last security failure. The lines after the call refresh
            // them from this result.
            var result = await _selfUpdateService.CheckAsync(new SelfUpdateOptions
            {
                UpdaterUri = new Uri(_configuration.Updater),
                CurrentVersion = _currentVersion,
                WorkingDirectory = _selfUpdateDirectory,
                CachedETag = _state.LastKnownUpdaterETag,
                CachedLastModifiedUtc = _state.LastKnownUpdaterLastModifiedUtc,
                CachedContentLength = _state.LastKnownUpdaterContentLength,
                CachedRemoteVersion = _state.LastKnownRemoteLauncherVersion,
                CachedRemoteSha256 = _state.LastKnownRemoteLauncherSha256,
                LastFailedSelfUpdateUtc = _state.LastFailedSelfUpdateUtc,
                LastFailedRemoteSha256 = _state.LastFailedRemoteLauncherSha256,
                RequireSignedUpdater = _configuration.RequireSignedUpdater,
                TrustedPublisherThumbprint = _configuration.TrustedPublisherThumbprint
            }, null, cancellationToken).ConfigureAwait(true);

            // The cached values are overwritten with each successful result, including null
            // values; a null RemoteVersion stores null.
            _state.LastKnownUpdaterETag = result.ETag;
            _state.LastKnownUpdaterLastModifiedUtc = result.LastModifiedUtc;
            _state.LastKnownUpdaterContentLength = result.Size;
            _state.LastKnownRemoteLauncherVersion = result.RemoteVersion?.ToString();
            _state.LastKnownRemoteLauncherSha256 = result.Sha256;
            _state.LastSelfUpdateCheckUtc = DateTimeOffset.UtcNow;
            // The refreshed cache is saved before any install starts, so it survives the window
            // closing for the update.
            await SaveStateAsync().ConfigureAwait(true);
            StatusText = result.StatusMessage;

            // An update is installed on its own only when automatic launcher updates are on;
            // otherwise it waits for the install command.
            if (result.UpdateAvailable)
            {
                _pendingUpdate = result;
                InstallLauncherUpdateCommand.NotifyCanExecuteChanged();
                if (_state.AutomaticLauncherUpdatesEnabled)
                {
                    await InstallLauncherUpdateAsync(cancellationToken).ConfigureAwait(true);
                }
            }
        }
        catch (Exception exception)
        {
            // Any exception lands here, including a malformed Updater address thrown by the Uri
            // constructor.
            await ReportSelfUpdateFailureAsync(exception).ConfigureAwait(true);
        }
    }

    private async Task InstallLauncherUpdateAsync(CancellationToken cancellationToken)
    {
        // The pattern captures the pending result; without one, nothing happens.
        if (_pendingUpdate is not { } update) return;
        StatusText = _localizationService.Get("Status.InstallingLauncher");
        try
        {
            var launch = await _selfUpdaterLauncher.LaunchAsync(new SelfUpdateLaunchRequest
            {
                PreparedUpdate = update,
                CurrentExecutablePath = _launcherExecutablePath,
                SelfUpdaterExecutablePath = _selfUpdaterExecutablePath,
                WorkingDirectory = _selfUpdateDirectory,
                LogFile = _selfUpdateLogFile,
                RestartArguments = _userStartupArguments,
                RequireSignedUpdater = _configuration.RequireSignedUpdater,
                TrustedPublisherThumbprint = _configuration.TrustedPublisherThumbprint
            }, cancellationToken).ConfigureAwait(true);

            StatusText = launch.Message;
            // If the SelfUpdater did not start, only its message is shown and the launcher keeps
            // running.
            if (!launch.Started) return;
            // The SelfUpdater waits for this process to exit before it swaps the executable.
            _closing = true;
            _closeWindow();
        }
        catch (Exception exception)
        {
            await ReportSelfUpdateFailureAsync(exception).ConfigureAwait(true);
        }
    }

    private async Task ReportSelfUpdateFailureAsync(Exception exception)
    {
        // Only a security failure records LastFailedSelfUpdateUtc, which the next check passes
        // back as LastFailedSelfUpdateUtc. Other failures leave it unchanged.
        if (exception is SelfUpdateSecurityException)
        {
            _state.LastFailedSelfUpdateUtc = DateTimeOffset.UtcNow;
            await SaveStateAsync().ConfigureAwait(true);
        }

        await ReportFailureAsync("Status.LauncherUpdateFailed", exception).ConfigureAwait(true);
    }

    private async Task LoadNewsAsync(bool forceRefresh, CancellationToken cancellationToken)
    {
        // The method returns silently when news is off or no feed is configured, and the current
        // list stays as it is.
        if (!_state.NewsEnabled || string.IsNullOrWhiteSpace(_configuration.NewsFeed)) return;
        try
        {
            // The hours and seconds come straight from configuration; for example, NewsCacheHours
            // 6 and NewsTimeoutSeconds 15 give a 6-hour cache and a 15-second timeout.
            var result = await _newsService.LoadAsync(new NewsFeedRequest
            {
                FeedUri = new Uri(_configuration.NewsFeed),
                Format = _configuration.NewsFormat,
                MaxItems = _configuration.NewsMaxItems,
                CacheDuration = TimeSpan.FromHours(_configuration.NewsCacheHours),
                RequestTimeout = TimeSpan.FromSeconds(_configuration.NewsTimeoutSeconds),
                PreferredLanguage = _state.PreferredLanguage,
                ForceRefresh = forceRefresh
            }, cancellationToken).ConfigureAwait(true);

            // The list is replaced only after a successful load, so a failed refresh keeps the old
            // articles.
            News.Clear();
            foreach (var article in result.Items) News.Add(article);
            _state.LastNewsRefreshUtc = result.RetrievedUtc;
            _state.LastNewsSource = result.SourceDescription;
            await SaveStateAsync().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            await ReportFailureAsync("Status.NewsFailed", exception).ConfigureAwait(true);
        }
    }

    private async Task RunPatchAsync(bool repair)
    {
        // A second request while a patch runs returns at once, in addition to the commands being
        // disabled.
        if (_isPatching) return;
        // The source is disposed when the method ends. The finally block clears _patchCancellation
        // before that, so CancelCommand no longer reaches it.
        using var cancellation = new CancellationTokenSource();
        _patchCancellation = cancellation;
        SetPatching(true);
        // Created on the UI thread, so each report arrives there.
        var progress = new Progress<PatchProgress>(ShowProgress);
        try
        {
            // A repair sets both RepairClient and ForceUpdate; a plain update sets neither.
            var result = await _patchEngine.RunAsync(new PatchRunOptions
            {
                PatchListUri = new Uri(_configuration.PatchList),
                InstallationDirectory = _installationDirectory,
                CacheDirectory = _cacheDirectory,
                MaxParallelDownloads = _state.MaxParallelDownloads,
                RepairClient = repair,
                ForceUpdate = repair
            }, progress, cancellation.Token).ConfigureAwait(true);

            // The last-update time moves only when at least one file was updated.
            if (result.UpdatedFiles > 0) _state.LastSuccessfulUpdateUtc = DateTimeOffset.UtcNow;
            _canPlay = _gameProcessLauncher.Exists(_configuration.Game);
            StatusText = _localizationService.Get(_canPlay ? "Status.GameReady" : "Status.GameMissing");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            StatusText = _localizationService.Get("Status.UpdateCancelled");
        }
        catch (Exception exception)
        {
            await ReportFailureAsync("Status.UpdateFailed", exception).ConfigureAwait(true);
        }
        finally
        {
            _patchCancellation = null;
            SetPatching(false);
        }

        // The verification time is recorded after every run that started, whether it succeeded,
        // was cancelled or failed.
        _state.LastVerificationUtc = DateTimeOffset.UtcNow;
        await SaveStateAsync().ConfigureAwait(true);
    }

    private void ShowProgress(PatchProgress progress)
    {
        StatusText = progress.StatusMessage;
        ProgressPercent = progress.OverallPercent;
        // The speed is hidden while it is zero. For example, 1,572,864 bytes per second shows as
        // "1.5 MB/s".
        SpeedText = progress.BytesPerSecond > 0 ? FormatBytes(progress.BytesPerSecond) + "/s" : string.Empty;
        // The file count shows as, for example, "3 / 10", but only once a total is known.
        FilesText = progress.TotalFiles > 0 ? $"{progress.CompletedFiles} / {progress.TotalFiles}" : string.Empty;
    }

    /// <summary>
    /// All four commands that depend on _isPatching are re-queried together.
    /// </summary>
    private void SetPatching(bool value)
    {
        _isPatching = value;
        PlayCommand.NotifyCanExecuteChanged();
        UpdateCommand.NotifyCanExecuteChanged();
        RepairCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
    }

    private async Task PlayAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _gameProcessLauncher.LaunchAsync(_configuration.Game, _configuration.GameArguments, cancellationToken).ConfigureAwait(true);
            // The launch time and status are set only after LaunchAsync returns without throwing.
            // Minimising happens after the state is saved.
            _state.LastLaunchUtc = DateTimeOffset.UtcNow;
            StatusText = _localizationService.Get("Status.GameStarted");
            await SaveStateAsync().ConfigureAwait(true);
            if (_state.MinimizeAfterGameLaunch) _minimizeWindow();
        }
        catch (Exception exception)
        {
            await ReportFailureAsync("Status.LaunchFailed", exception).ConfigureAwait(true);
        }
    }

    private async Task RefreshStorageAsync(CancellationToken cancellationToken)
    {
        var summary = await _maintenanceService.GetStorageSummaryAsync(cancellationToken).ConfigureAwait(true);
        // The Text.StorageSummary text receives the file count as {0} and the formatted size as
        // {1}.
        StorageText = string.Format(CultureInfo.CurrentCulture, _localizationService.Get("Text.StorageSummary"), summary.FileCount, FormatBytes(summary.TotalBytes));
    }

    private Task ClearCacheAsync(CancellationToken cancellationToken) => TryAsync(async () =>
    {
        // If clearing throws, neither the status text nor the storage refresh runs.
        await _maintenanceService.ClearDownloadCacheAsync(cancellationToken).ConfigureAwait(true);
        StatusText = _localizationService.Get("Status.CacheCleared");
        await RefreshStorageAsync(cancellationToken).ConfigureAwait(true);
    }, "Status.MaintenanceFailed");

    private Task CreateDiagnosticsAsync(CancellationToken cancellationToken) => TryAsync(async () =>
    {
        var bundle = await _diagnosticsService.CreateBundleAsync(cancellationToken).ConfigureAwait(true);
        // The Text.BundleCreated text receives the archive path as {0} and its formatted size as
        // {1}.
        DiagnosticsText = string.Format(CultureInfo.CurrentCulture, _localizationService.Get("Text.BundleCreated"), bundle.ArchivePath, FormatBytes(bundle.ArchiveSizeBytes));
        _state.LastDiagnosticBundleUtc = bundle.CreatedUtc;
        await SaveStateAsync().ConfigureAwait(true);
    }, "Status.DiagnosticsFailed");

    private Task OpenLinkAsync(string url, CancellationToken cancellationToken)
        => TryAsync(() => _externalLinkService.OpenAsync(url, cancellationToken), "Status.LinkFailed");

    /// <summary>
    /// Settings change from bindings, which cannot await; failures still reach the status line.
    /// </summary>
    private async void SaveSetting(Func<Task>? apply = null)
    {
        // A failure to apply is shown with the Status.SettingsFailed text, and the state is saved
        // either way.
        if (apply is not null) await TryAsync(apply, "Status.SettingsFailed").ConfigureAwait(true);
        await SaveStateAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// A save failure is shown with the Status.SaveFailed text instead of being thrown.
    /// </summary>
    private Task SaveStateAsync() => TryAsync(() => _stateStore.SaveAsync(_state), "Status.SaveFailed");

    private async Task TryAsync(Func<Task> action, string failureKey)
    {
        try
        {
            await action().ConfigureAwait(true);
        }
        catch (Exception exception)
        {
            await ReportFailureAsync(failureKey, exception).ConfigureAwait(true);
        }
    }

    private async Task ReportFailureAsync(string failureKey, Exception exception)
    {
        // The status line is the localised failure text, a space and the exception message. When
        // the key has no text, the key itself appears.
        StatusText = _localizationService.Get(failureKey) + " " + exception.Message;
        await _logger.WriteAsync(LogLevel.Error, $"Launcher action failed ({failureKey}).", exception).ConfigureAwait(true);
    }

    /// <summary>
    /// The thresholds use binary units and format in the current culture. For example, 1023 gives
    /// "1023 B", 1536 gives "1.5 KB" and 3,221,225,472 gives "3.0 GB".
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        >= 1L << 30 => $"{bytes / (double)(1L << 30):0.0} GB",
        >= 1L << 20 => $"{bytes / (double)(1L << 20):0.0} MB",
        >= 1L << 10 => $"{bytes / 1024.0:0.0} KB",
        _ => $"{bytes} B"
    };
}
