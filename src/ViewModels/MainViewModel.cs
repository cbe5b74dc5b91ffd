/*
 * Backs the launcher's main window with bindable text, brushes and commands over a set of injected
 * services. The selected mode picks the launch path. In NoSteam mode the nickname must be read
 * from, or written to, the ini file, and the field must match the saved value, before Start is
 * enabled. P2P status snapshots arrive by event and are marshalled to the UI thread; the latest
 * state gates several commands. Launching the game or updating the launcher first stops any active
 * P2P session. While the launched game process runs, most actions stay blocked until its Exited
 * event clears them. InitializeAsync must run after construction, and PrepareForShutdownAsync
 * before exit.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using CalreRix.KF.Launcher.Infrastructure;
using CalreRix.KF.Launcher.Models;
using CalreRix.KF.Launcher.Services;

namespace CalreRix.KF.Launcher.ViewModels;

public sealed class MainViewModel : ObservableObject
{
    private readonly GameRootPaths _paths;
    private readonly RevIniService _revIniService;
    private readonly GameLaunchService _launchService;
    private readonly SettingsService _settingsService;
    private readonly ExternalLinkService _linkService;
    private readonly NewsFeedService _newsFeedService;
    private readonly P2PUpdateService _p2pUpdateService;
    private readonly LauncherUpdateService _launcherUpdateService;
    /// <summary>
    /// Upper bound on how long shutdown waits for the P2P stop; after it, shutdown proceeds anyway.
    /// </summary>
    private static readonly TimeSpan ShutdownTimeout = TimeSpan.FromSeconds(2);
    /// <summary>
    /// Written only by CheckLauncherUpdateAsync; null makes the launcher-update command re-check
    /// instead of downloading.
    /// </summary>
    private LauncherUpdateInfo? _availableLauncherUpdate;
    private bool _isLauncherUpdating;
    private bool _isLauncherUpdateAvailable;
    /// <summary>
    /// Starts as NoSteam until InitializeAsync applies the saved mode.
    /// </summary>
    private LauncherMode _mode;
    /// <summary>
    /// True only when the most recent read or write of the nickname succeeded; CanStartGame
    /// requires it in NoSteam mode.
    /// </summary>
    private bool _nicknameLoaded;
    /// <summary>
    /// True from a launch that returned a process until that process exits. It blocks mode changes,
    /// applying the nickname, starting an update and launcher updates.
    /// </summary>
    private bool _isLaunching;
    /// <summary>
    /// Set around LoadNickname's assignment so the setter does not overwrite the status with the
    /// unsaved-changes warning.
    /// </summary>
    private bool _isInitializingNickname;
    private Process? _launchedProcess;
    private string _launcherUpdateText = "Проверка версии лаунчера…";
    private string _launcherUpdateButtonText = "ПРОВЕРИТЬ";
    private string _nickname = string.Empty;
    /// <summary>
    /// Last nickname known to match the file; edits are compared to it ordinally.
    /// </summary>
    private string _savedNickname = string.Empty;
    private string _statusText = "Подготовка лаунчера…";
    private Brush _statusBrush = NeutralBrush;
    /// <summary>
    /// Latest state from a P2P snapshot; IsP2PActive and IsP2PBusy are computed from it.
    /// </summary>
    private P2PUpdateState _p2pState;
    private string _p2pStatusText = P2PStatusSnapshot.Ready.Message;
    private string _p2pStatisticsText = "Ожидание запуска проверки";
    private string _p2pSourcesText = "Трекеры  •  DHT  •  PEX  •  Web Seed";
    private double _p2pProgress;
    private bool _continueSeeding = true;
    private Brush _p2pStatusBrush = NeutralBrush;
    private string _newsBadgeText = "ПОСЛЕДНЯЯ НОВОСТЬ";
    private string _newsDateText = "ПОЛУЧЕНИЕ ПУБЛИКАЦИИ";
    private string _newsTitle = "Загрузка новостей…";
    private string _newsExcerpt = "Получаем последнюю публикацию с сайта CalreRix.";
    private string _newsLink = LauncherNews.Fallback.Link;
    private string _newsSourceText = "calrerix.example";

    public MainViewModel(
        GameRootPaths paths,
        RevIniService revIniService,
        GameLaunchService launchService,
        SettingsService settingsService,
        ExternalLinkService linkService,
        NewsFeedService newsFeedService,
        P2PUpdateService p2pUpdateService,
        LauncherUpdateService launcherUpdateService)
    {
        _paths = paths;
        _revIniService = revIniService;
        _launchService = launchService;
        _settingsService = settingsService;
        _linkService = linkService;
        _newsFeedService = newsFeedService;
        _p2pUpdateService = p2pUpdateService;
        _launcherUpdateService = launcherUpdateService;
        _mode = LauncherMode.NoSteam;

        SelectNoSteamCommand = new RelayCommand(() => SelectMode(LauncherMode.NoSteam));
        SelectSteamCommand = new RelayCommand(() => SelectMode(LauncherMode.Steam));
        // Applying is offered only in NoSteam mode and never while the game is running.
        ApplyNicknameCommand = new RelayCommand(ApplyNickname, () => IsNoSteamSelected && !_isLaunching);
        StartCommand = new AsyncRelayCommand(StartGameAsync, CanStartGame);
        UpdateCommand = new AsyncRelayCommand(StartUpdateAsync, CanStartUpdate);
        StopUpdateCommand = new AsyncRelayCommand(StopUpdateAsync, CanStopUpdate);
        RefreshNewsCommand = new AsyncRelayCommand(RefreshNewsAsync);
        LauncherUpdateCommand = new AsyncRelayCommand(RunLauncherUpdateAsync, CanRunLauncherUpdate);
        OpenLinkCommand = new RelayCommand<string>(OpenLink);
        // Snapshots may be raised off the UI thread; OnP2PStatusChanged marshals them.
        // PrepareForShutdownAsync removes this subscription.
        _p2pUpdateService.StatusChanged += OnP2PStatusChanged;
    }

    public RelayCommand SelectNoSteamCommand { get; }
    public RelayCommand SelectSteamCommand { get; }
    public RelayCommand ApplyNicknameCommand { get; }
    public AsyncRelayCommand StartCommand { get; }
    public AsyncRelayCommand UpdateCommand { get; }
    public AsyncRelayCommand StopUpdateCommand { get; }
    public AsyncRelayCommand RefreshNewsCommand { get; }
    public AsyncRelayCommand LauncherUpdateCommand { get; }
    public RelayCommand<string> OpenLinkCommand { get; }

    public bool IsNoSteamSelected => _mode == LauncherMode.NoSteam;
    public bool IsSteamSelected => _mode == LauncherMode.Steam;

    public string Nickname
    {
        get => _nickname;
        set
        {
            if (SetProperty(ref _nickname, value))
            {
                // Status hints are skipped in Steam mode and during LoadNickname's assignment.
                // Otherwise a field that matches the saved value shows success, and anything else
                // shows the warning.
                if (!_isInitializingNickname && IsNoSteamSelected)
                {
                    StatusText = _nicknameLoaded && string.Equals(_nickname, _savedNickname, StringComparison.Ordinal)
                        ? "Никнейм сохранён. Можно запускать игру."
                        : "Есть несохранённые изменения — нажмите «Применить».";
                    StatusBrush = _nicknameLoaded && string.Equals(_nickname, _savedNickname, StringComparison.Ordinal)
                        ? SuccessBrush
                        : WarningBrush;
                }

                // Start depends on the field matching the saved value, so it is re-evaluated on
                // every change.
                StartCommand.RaiseCanExecuteChanged();
            }
        }
    }

    public string StatusText
    {
        get => _statusText;
        private set => SetProperty(ref _statusText, value);
    }

    public Brush StatusBrush
    {
        get => _statusBrush;
        private set => SetProperty(ref _statusBrush, value);
    }

    public string P2PStatusText
    {
        get => _p2pStatusText;
        private set => SetProperty(ref _p2pStatusText, value);
    }

    public string P2PStatisticsText
    {
        get => _p2pStatisticsText;
        private set => SetProperty(ref _p2pStatisticsText, value);
    }

    public string P2PSourcesText
    {
        get => _p2pSourcesText;
        private set => SetProperty(ref _p2pSourcesText, value);
    }

    public double P2PProgress
    {
        get => _p2pProgress;
        private set => SetProperty(ref _p2pProgress, value);
    }

    public Brush P2PStatusBrush
    {
        get => _p2pStatusBrush;
        private set => SetProperty(ref _p2pStatusBrush, value);
    }

    public bool ContinueSeeding
    {
        get => _continueSeeding;
        set => SetProperty(ref _continueSeeding, value);
    }

    public string NewsBadgeText
    {
        get => _newsBadgeText;
        private set => SetProperty(ref _newsBadgeText, value);
    }

    public string NewsDateText
    {
        get => _newsDateText;
        private set => SetProperty(ref _newsDateText, value);
    }

    public string NewsTitle
    {
        get => _newsTitle;
        private set => SetProperty(ref _newsTitle, value);
    }

    public string NewsExcerpt
    {
        get => _newsExcerpt;
        private set => SetProperty(ref _newsExcerpt, value);
    }

    public string NewsLink
    {
        get => _newsLink;
        private set => SetProperty(ref _newsLink, value);
    }

    public string NewsSourceText
    {
        get => _newsSourceText;
        private set => SetProperty(ref _newsSourceText, value);
    }


    public string LauncherUpdateText
    {
        get => _launcherUpdateText;
        private set => SetProperty(ref _launcherUpdateText, value);
    }

    public string LauncherUpdateButtonText
    {
        get => _launcherUpdateButtonText;
        private set => SetProperty(ref _launcherUpdateButtonText, value);
    }

    public bool IsLauncherUpdateAvailable
    {
        get => _isLauncherUpdateAvailable;
        private set => SetProperty(ref _isLauncherUpdateAvailable, value);
    }

    /// <summary>
    /// Active includes Seeding; Busy excludes it. So seeding blocks a new update but not Start or
    /// the launcher update, each of which stops the session first.
    /// </summary>
    public bool IsP2PActive => _p2pState is P2PUpdateState.FetchingMetadata
        or P2PUpdateState.CheckingFiles
        or P2PUpdateState.Downloading
        or P2PUpdateState.Seeding
        or P2PUpdateState.Stopping;

    public bool IsP2PBusy => _p2pState is P2PUpdateState.FetchingMetadata
        or P2PUpdateState.CheckingFiles
        or P2PUpdateState.Downloading
        or P2PUpdateState.Stopping;

    public string GameRootDisplayPath => _paths.GameRoot;
    /// <summary>
    /// ToString(3) shows major.minor.build; the null-forgiving operator assumes the assembly
    /// carries a version.
    /// </summary>
    public string LauncherVersionText => "L A U N C H E R   v" +
        Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);

    public string RevIniDisplayPath => _paths.RevIniPath;

    public string LaunchTargetText => IsNoSteamSelected
        ? "RUN_KF.exe  •  администратор"
        : "System\\KillingFloor.exe  •  обычный запуск";

    public async Task InitializeAsync()
    {
        // persist is false so loading the saved mode does not immediately write it back. News and
        // the launcher check then run concurrently.
        SelectMode(_settingsService.LoadMode(), persist: false);
        ApplyP2PStatus(P2PStatusSnapshot.Ready);
        await Task.WhenAll(RefreshNewsAsync(), CheckLauncherUpdateAsync());
    }

    public async Task PrepareForShutdownAsync()
    {
        // Unsubscribing first keeps late snapshots from touching a closing window. The game
        // process is only detached and its handle disposed; disposing does not terminate it.
        _p2pUpdateService.StatusChanged -= OnP2PStatusChanged;
        if (_launchedProcess is not null)
        {
            _launchedProcess.Exited -= OnGameProcessExited;
            _launchedProcess.Dispose();
        }
        _launchedProcess = null;

        try
        {
            // WaitAsync gives up after ShutdownTimeout, although the stop itself keeps running.
            // This and any other failure are swallowed so shutdown always continues.
            await _p2pUpdateService.StopAsync().WaitAsync(ShutdownTimeout);
        }
        catch (TimeoutException)
        {
        }
        catch
        {
        }
    }

    private async Task CheckLauncherUpdateAsync()
    {
        LauncherUpdateText = "Проверка версии лаунчера…";
        var result = await _launcherUpdateService.CheckAsync();
        _availableLauncherUpdate = result.Update;
        IsLauncherUpdateAvailable = result.Update is not null;
        LauncherUpdateText = result.Message;
        // The button reads as a re-check when no newer version was found, and as an install action
        // when one was found.
        LauncherUpdateButtonText = result.Update is null ? "ПРОВЕРИТЬ" : "ОБНОВИТЬ";
        LauncherUpdateCommand.RaiseCanExecuteChanged();
    }

    private bool CanRunLauncherUpdate()
        => !_isLauncherUpdating && !_isLaunching && !IsP2PBusy;

    /// <summary>
    /// Serves two roles: with no known update it only re-checks, otherwise it confirms, downloads
    /// and hands off to the updater.
    /// </summary>
    private async Task RunLauncherUpdateAsync()
    {
        if (_availableLauncherUpdate is null)
        {
            await CheckLauncherUpdateAsync();
            return;
        }

        var update = _availableLauncherUpdate;
        var confirmation = MessageBox.Show(
            $"Доступна новая версия лаунчера {update.Version.ToString(3)}.\n\nСкачать и установить обновление сейчас?",
            "Обновление CalreRix Launcher",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);
        if (confirmation != MessageBoxResult.Yes) return;

        // The flag is raised before any await so the command is disabled during the download;
        // finally always clears it, including on failure.
        _isLauncherUpdating = true;
        LauncherUpdateCommand.RaiseCanExecuteChanged();
        LauncherUpdateButtonText = "ЗАГРУЗКА…";
        try
        {
            // Any running P2P session, including seeding, is stopped before the download starts.
            if (IsP2PActive)
                await _p2pUpdateService.StopAsync();

            // Progress<T> runs the callback on the synchronization context captured at
            // construction. Values are rounded to whole percents, for example 42.6 shows as "43%".
            var progress = new Progress<double>(value =>
                LauncherUpdateText = $"Загрузка версии {update.Version.ToString(3)}: {value:0}%");
            var stagedPackage = await _launcherUpdateService.DownloadAsync(update, progress);

            LauncherUpdateText = "Проверка завершена. Перезапуск лаунчера…";
            // The staged package is handed over first, then the application is asked to shut down.
            // An exception from either step lands in the catch and offers a retry.
            _launcherUpdateService.StartApplyUpdate(stagedPackage);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            LauncherUpdateText = "Обновление не выполнено: " + ex.Message;
            LauncherUpdateButtonText = "ПОВТОРИТЬ";
            MessageBox.Show(LauncherUpdateText, "Обновление CalreRix Launcher", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _isLauncherUpdating = false;
            LauncherUpdateCommand.RaiseCanExecuteChanged();
        }
    }

    private async Task RefreshNewsAsync()
    {
        var result = await _newsFeedService.LoadLatestAsync();
        var news = result.News;

        // Precedence is fallback first, then cached, then fresh, so a fallback result gets the
        // project badge even if it is also marked cached.
        NewsBadgeText = result.IsFallback
            ? "НОВОСТИ ПРОЕКТА"
            : result.FromCache
                ? "ПОСЛЕДНЯЯ СОХРАНЁННАЯ НОВОСТЬ"
                : "ПОСЛЕДНЯЯ НОВОСТЬ";

        var culture = CultureInfo.GetCultureInfo("ru-RU");
        // Formats the date as day, full month name and year in Russian culture, then uppercases
        // it. Without a date, a fixed label is shown.
        NewsDateText = news.PublishedAt is { } publishedAt
            ? publishedAt.ToString("d MMMM yyyy", culture).ToUpperInvariant()
            : "BRINELIN / KILLING FLOOR";
        NewsTitle = news.Title;
        NewsExcerpt = news.Excerpt;
        NewsLink = news.Link;
        NewsSourceText = result.Message;
    }

    private void SelectMode(LauncherMode mode, bool persist = true)
    {
        // Ignored entirely while the game is running, so neither the mode nor the saved setting
        // changes.
        if (_isLaunching)
        {
            return;
        }

        _mode = mode;
        OnPropertyChanged(nameof(IsNoSteamSelected));
        OnPropertyChanged(nameof(IsSteamSelected));
        OnPropertyChanged(nameof(LaunchTargetText));

        if (persist)
        {
            _settingsService.SaveMode(mode);
        }

        // Choosing NoSteam always reloads the nickname from the file, which discards unsaved
        // edits. Steam mode only checks that its executable exists.
        if (mode == LauncherMode.NoSteam)
        {
            LoadNickname();
        }
        else
        {
            var exists = File.Exists(_paths.SteamExecutablePath);
            StatusText = exists
                ? "Steam-режим готов к запуску."
                : "Не найден System\\KillingFloor.exe.";
            StatusBrush = exists ? SuccessBrush : ErrorBrush;
        }

        ApplyNicknameCommand.RaiseCanExecuteChanged();
        StartCommand.RaiseCanExecuteChanged();
    }

    private void LoadNickname()
    {
        var result = _revIniService.ReadNickname();
        _nicknameLoaded = result.Success;
        // On a failed read the field is cleared and Start stays disabled until a later read or
        // apply succeeds.
        _savedNickname = result.Success ? result.Nickname : string.Empty;

        _isInitializingNickname = true;
        Nickname = _savedNickname;
        _isInitializingNickname = false;

        StatusText = result.Message;
        StatusBrush = result.Success ? SuccessBrush : ErrorBrush;
    }

    private void ApplyNickname()
    {
        var result = _revIniService.UpdateNickname(Nickname);
        // A failed write clears _nicknameLoaded, so Start is disabled even though _savedNickname
        // keeps its previous value.
        _nicknameLoaded = result.Success;
        if (result.Success)
        {
            _savedNickname = result.Nickname;
        }

        StatusText = result.Message;
        StatusBrush = result.Success ? SuccessBrush : ErrorBrush;
        StartCommand.RaiseCanExecuteChanged();
    }

    private bool CanStartGame()
    {
        if (_isLaunching || IsP2PBusy)
        {
            return false;
        }

        if (IsSteamSelected)
        {
            return true;
        }

        // The comparison is ordinal, so a change only in letter case still counts as unsaved and
        // keeps Start disabled.
        return _nicknameLoaded
            && !string.IsNullOrWhiteSpace(Nickname)
            && string.Equals(Nickname, _savedNickname, StringComparison.Ordinal);
    }

    private async Task StartGameAsync()
    {
        // The guard is repeated because the command can be executed directly; the message names
        // the blocking cause.
        if (!CanStartGame())
        {
            StatusText = IsP2PBusy
                ? "Дождитесь завершения обновления файлов."
                : "Сначала примените корректный никнейм.";
            StatusBrush = WarningBrush;
            return;
        }

        // This is reached only when the session is seeding, because a busy state fails the guard
        // above.
        if (IsP2PActive)
        {
            await _p2pUpdateService.StopAsync();
        }

        var result = _launchService.Launch(_mode);
        StatusText = result.Message;
        // Three outcomes: success, user cancellation (warning) and any other failure (error).
        StatusBrush = result.Success ? SuccessBrush : result.Cancelled ? WarningBrush : ErrorBrush;

        // A successful launch with no process object is not tracked, so _isLaunching stays false.
        if (!result.Success || result.Process is null)
        {
            return;
        }

        _launchedProcess = result.Process;
        _isLaunching = true;
        RaiseCommandStates();

        try
        {
            // If attaching the handler or enabling events throws, the game is treated as already
            // exited so the launcher does not stay locked in the launching state.
            _launchedProcess.Exited += OnGameProcessExited;
            _launchedProcess.EnableRaisingEvents = true;
        }
        catch
        {
            OnLaunchedProcessExited();
        }
    }

    private bool CanStartUpdate() => !_isLaunching && !IsP2PActive;

    private async Task StartUpdateAsync()
        => await _p2pUpdateService.StartOrResumeAsync(ContinueSeeding);

    private bool CanStopUpdate() => IsP2PActive;

    private async Task StopUpdateAsync()
        => await _p2pUpdateService.StopAsync();

    private void OnP2PStatusChanged(object? sender, P2PStatusSnapshot snapshot)
    {
        // Snapshots from another thread are queued to the dispatcher without waiting. When no
        // dispatcher exists, or the caller is already on it, they are applied inline.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => ApplyP2PStatus(snapshot));
            return;
        }

        ApplyP2PStatus(snapshot);
    }

    private void ApplyP2PStatus(P2PStatusSnapshot snapshot)
    {
        _p2pState = snapshot.State;
        P2PStatusText = snapshot.Message;
        P2PProgress = snapshot.Progress;
        P2PStatusBrush = snapshot.State switch
        {
            P2PUpdateState.Seeding or P2PUpdateState.Completed => SuccessBrush,
            P2PUpdateState.Error => ErrorBrush,
            P2PUpdateState.Stopped => WarningBrush,
            P2PUpdateState.FetchingMetadata or P2PUpdateState.CheckingFiles or P2PUpdateState.Downloading or P2PUpdateState.Stopping => ActiveBrush,
            _ => NeutralBrush
        };

        // The remaining-time segment appears only when the snapshot carries an estimate.
        var eta = snapshot.Eta is { } etaValue ? "  •  осталось " + FormatEta(etaValue) : string.Empty;
        // Progress uses one decimal in the current culture, so 37.26 shows as 37.3.
        P2PStatisticsText =
            $"{snapshot.Progress:0.0}%  •  ↓ {FormatRate(snapshot.DownloadRate)}  •  ↑ {FormatRate(snapshot.UploadRate)}  •  пиры {snapshot.ConnectedPeers}{eta}";
        P2PSourcesText =
            $"трекеры {snapshot.TrackerCount}  •  web-seed {snapshot.WebSeedCount}  •  получено {FormatBytes(snapshot.BytesDownloaded)}  •  отдано {FormatBytes(snapshot.BytesUploaded)}";

        // Both flags are computed, so their change notifications are raised here by hand. The
        // commands that depend on them are then re-evaluated.
        OnPropertyChanged(nameof(IsP2PActive));
        OnPropertyChanged(nameof(IsP2PBusy));
        RaiseCommandStates();
    }

    private void RaiseCommandStates()
    {
        ApplyNicknameCommand.RaiseCanExecuteChanged();
        StartCommand.RaiseCanExecuteChanged();
        UpdateCommand.RaiseCanExecuteChanged();
        StopUpdateCommand.RaiseCanExecuteChanged();
        LauncherUpdateCommand.RaiseCanExecuteChanged();
    }

    private void OnGameProcessExited(object? sender, EventArgs e)
    {
        // Process.Exited is raised on a thread-pool thread. Nothing is done once the dispatcher
        // has begun shutting down.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            return;
        }

        _ = dispatcher.BeginInvoke(() =>
        {
            // Ignores exits from a process that is no longer tracked, for example after
            // PrepareForShutdownAsync cleared the field.
            if (ReferenceEquals(sender, _launchedProcess))
            {
                OnLaunchedProcessExited();
            }
        });
    }

    /// <summary>
    /// Shared by the Exited path and by the subscription-failure path in StartGameAsync. It
    /// detaches and disposes the process, then re-enables the commands.
    /// </summary>
    private void OnLaunchedProcessExited()
    {
        if (_launchedProcess is not null)
        {
            _launchedProcess.Exited -= OnGameProcessExited;
            _launchedProcess.Dispose();
        }

        _launchedProcess = null;
        _isLaunching = false;
        RaiseCommandStates();
        StatusText = IsNoSteamSelected
            ? "NO-Steam готов к повторному запуску."
            : "Steam-режим готов к повторному запуску.";
        StatusBrush = SuccessBrush;
    }

    private void OpenLink(string url)
    {
        // Only failures change the status; a successful open leaves it unchanged.
        if (!_linkService.TryOpen(url, out var error))
        {
            StatusText = error;
            StatusBrush = ErrorBrush;
        }
    }

    private static string FormatRate(long bytesPerSecond)
        => FormatBytes(bytesPerSecond) + "/с";

    /// <summary>
    /// Negative input is clamped to 0, and the value is divided by 1024 until it is below 1024 or
    /// reaches terabytes. For example, 1536 becomes 1.5 and shows as "1.50 КБ"; 5,000,000 becomes
    /// about 4.77 МБ. Plain byte counts and values of 100 or more have no decimals, and values of
    /// 10 or more have one.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        string[] suffixes = ["Б", "КБ", "МБ", "ГБ", "ТБ"];
        double number = Math.Max(0, bytes);
        var index = 0;
        while (number >= 1024 && index < suffixes.Length - 1)
        {
            number /= 1024;
            index++;
        }

        var format = number >= 100 || index == 0 ? "0" : number >= 10 ? "0.0" : "0.00";
        return number.ToString(format, CultureInfo.InvariantCulture) + " " + suffixes[index];
    }

    private static string FormatEta(TimeSpan eta)
    {
        // Under an hour the result is mm:ss; otherwise total hours are not wrapped, so 90 minutes
        // 5 seconds gives "1:30:05" and 26 hours gives "26:00:00".
        return eta.TotalHours >= 1
            ? $"{(int)eta.TotalHours}:{eta.Minutes:00}:{eta.Seconds:00}"
            : $"{eta.Minutes:00}:{eta.Seconds:00}";
    }

    /// <summary>
    /// Static brushes shared by every instance; static fields initialize before any instance, so
    /// field initializers above can use NeutralBrush.
    /// </summary>
    private static readonly Brush SuccessBrush = new SolidColorBrush(Color.FromRgb(86, 184, 112));
    private static readonly Brush WarningBrush = new SolidColorBrush(Color.FromRgb(217, 164, 65));
    private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(209, 74, 67));
    private static readonly Brush NeutralBrush = new SolidColorBrush(Color.FromRgb(129, 142, 150));
    private static readonly Brush ActiveBrush = new SolidColorBrush(Color.FromRgb(227, 71, 47));
}
