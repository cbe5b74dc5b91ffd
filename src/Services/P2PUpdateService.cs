/*
 * Downloads a torrent metadata file over HTTP, checks it with TorrentContentValidator against the
 * game root, and runs a MonoTorrent engine that verifies, downloads into and optionally seeds that
 * directory, reporting progress as P2PStatusSnapshot events. StartOrResumeAsync and StopAsync take
 * one semaphore, and each start first tears down any previous engine through StopCoreAsync.
 * Metadata is fetched into a temporary file and replaces the cached current.torrent only after it
 * loads and validates; on an HTTP failure or timeout the cached copy is used instead. A background
 * MonitorAsync loop then polls the manager every 700 ms until error, completion or cancellation,
 * and StopCoreAsync cancels it, stops the manager, awaits the loop and disposes the engine.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using MonoTorrent;
using MonoTorrent.Client;
using CalreRix.KF.Launcher.Models;

namespace CalreRix.KF.Launcher.Services;

/// <summary>
/// Encapsulates MonoTorrent ownership, metadata refresh, verification, download, upload, and shutdown.
/// It intentionally exposes immutable snapshots instead of MonoTorrent objects to the view model.
/// </summary>
public sealed class P2PUpdateService : IAsyncDisposable
{
    /// <summary>
    /// The 10 MiB cap is checked twice: against the declared Content-Length and against the bytes
    /// actually streamed, since the header may be absent.
    /// </summary>
    private const long MaximumTorrentMetadataBytes = 10L * 1024L * 1024L;
    /// <summary>
    /// Poll period of MonitorAsync; each iteration publishes one snapshot and then waits this long.
    /// </summary>
    private static readonly TimeSpan StatusInterval = TimeSpan.FromMilliseconds(700);

    private readonly GameRootPaths _paths;
    private readonly string _cacheDirectory;
    private readonly string _torrentMetadataPath;
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Allows one start or stop at a time. StopCoreAsync does not take it itself, so its callers
    /// must already hold it.
    /// </summary>
    private readonly SemaphoreSlim _operationLock = new(1, 1);

    /// <summary>
    /// _engine and _manager are null whenever nothing is running; StopCoreAsync clears them but
    /// leaves _torrent set, so later Stopped and Error snapshots can still report the total size.
    /// </summary>
    private ClientEngine? _engine;
    private TorrentManager? _manager;
    private Torrent? _torrent;
    private CancellationTokenSource? _monitorCancellation;
    private Task? _monitorTask;
    /// <summary>
    /// Read by MonitorAsync on every poll once files are complete: true keeps the loop seeding,
    /// false stops the manager and ends the loop.
    /// </summary>
    private bool _continueSeeding;
    /// <summary>
    /// Checked without holding the lock; set by DisposeAsync only after its StopAsync call, and by
    /// DisposeForProcessExit immediately.
    /// </summary>
    private bool _disposed;

    public P2PUpdateService(GameRootPaths paths)
    {
        _paths = paths;
        // The same directory holds the cached torrent and serves as the engine's CacheDirectory
        // for DHT and fast-resume data.
        _cacheDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalreRix",
            "KillingFloorLauncher",
            "p2p");
        // Last metadata that loaded and validated, used as the offline fallback when the metadata
        // server cannot be reached.
        _torrentMetadataPath = Path.Combine(_cacheDirectory, "current.torrent");
        _httpClient = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.All
        })
        {
            // An elapsed timeout surfaces as TaskCanceledException while the caller's token is not
            // cancelled, which IsMetadataConnectionFailure treats as a connection failure.
            Timeout = TimeSpan.FromSeconds(45)
        };
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("CalreRix-KF-Launcher/1.3.2");
    }

    /// <summary>
    /// Raised synchronously by Publish on whatever thread calls it, including thread-pool threads
    /// of the monitor loop after its ConfigureAwait(false) awaits, so subscribers that touch UI
    /// must marshal.
    /// </summary>
    public event EventHandler<P2PStatusSnapshot>? StatusChanged;

    /// <summary>
    /// Refreshes torrent metadata and starts verification/download. Partial files are deliberately
    /// kept on disk across launches and across explicit stop/resume operations.
    /// </summary>
    public async Task StartOrResumeAsync(bool continueSeeding, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        // Waiting happens before the try, so a cancelled wait throws without reaching the finally
        // that releases a lock it never took.
        await _operationLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Tears down the previous run without publishing Stopped, so the UI moves straight to
            // the FetchingMetadata snapshot below.
            await StopCoreAsync(publishStatus: false).ConfigureAwait(false);
            _continueSeeding = continueSeeding;

            Publish(new P2PStatusSnapshot(
                P2PUpdateState.FetchingMetadata,
                "Получение актуального torrent-файла…", 0, 0, 0, 0, 0, 0, 0, 0, 0, null));

            // Options are reloaded from the game root on every start; a JsonException from here is
            // reported through the Error snapshot.
            P2PUpdateOptions options = P2PUpdateOptions.Load(_paths.GameRoot);
            Directory.CreateDirectory(_cacheDirectory);
            // A sibling temp file keeps a failed or partial download from overwriting the cached
            // current.torrent.
            string temporaryPath = _torrentMetadataPath + ".download";
            try
            {
                await DownloadTorrentMetadataAsync(new Uri(options.TorrentUrl), temporaryPath, cancellationToken)
                    .ConfigureAwait(false);
                Torrent downloadedTorrent = await Torrent.LoadAsync(temporaryPath).ConfigureAwait(false);
                TorrentContentValidator.Validate(downloadedTorrent, _paths.GameRoot, GetLauncherFileName());
                // Only reached after parsing and validation succeed, so the cache only ever
                // receives metadata that passed both.
                File.Move(temporaryPath, _torrentMetadataPath, overwrite: true);
                _torrent = downloadedTorrent;
            }
            catch (Exception metadataFailure) when (IsMetadataConnectionFailure(metadataFailure, cancellationToken)
                                                   && File.Exists(_torrentMetadataPath))
            {
                // The launcher can still complete the currently cached release offline. No previous
                // state is removed; the next successful launch will refresh this torrent normally.
                _torrent = await Torrent.LoadAsync(_torrentMetadataPath).ConfigureAwait(false);
                // Cached metadata passes the same validation as fresh metadata; if loading or
                // validating it throws, the outer handlers report the failure.
                TorrentContentValidator.Validate(_torrent, _paths.GameRoot, GetLauncherFileName());
                Publish(new P2PStatusSnapshot(
                    P2PUpdateState.FetchingMetadata,
                    "Сервер метаданных недоступен — продолжается сохранённая загрузка.",
                    0, 0, 0, 0, 0, _torrent.Size,
                    0, _torrent.AnnounceUrls.Sum(static tier => tier.Count),
                    _torrent.HttpSeeds.Count, null));
            }
            finally
            {
                // Runs on success too, where the file was already moved and File.Exists is false,
                // so it only removes leftovers of failed attempts.
                TryDeleteFile(temporaryPath);
            }

            // _torrent is set here because both branches above assign it or the method has already
            // thrown.
            _engine = CreateEngine(options);
            // DHT and peer exchange are disabled for private torrents. CreateContainingDirectory
            // false places the torrent's files directly under GameRoot rather than in a subfolder.
            TorrentSettings settings = new TorrentSettingsBuilder
            {
                AllowDht = !_torrent.IsPrivate,
                AllowPeerExchange = !_torrent.IsPrivate,
                CreateContainingDirectory = false,
                MaximumConnections = options.MaximumConnections,
                MaximumDownloadRate = options.MaximumDownloadRateBytes,
                MaximumUploadRate = options.MaximumUploadRateBytes,
                UploadSlots = options.UploadSlots
            }.ToSettings();

            // The game root is the save path, so existing game files are hashed and only missing
            // or mismatching pieces are fetched.
            _manager = await _engine.AddAsync(_torrent, _paths.GameRoot, settings).ConfigureAwait(false);
            Publish(CreateSnapshot(_manager, _torrent, "Проверка целостности файлов…"));

            // The monitor starts only after StartAsync succeeds; a failure here goes to the catch
            // blocks, which clean up via StopCoreAsync.
            await _manager.StartAsync().ConfigureAwait(false);
            _monitorCancellation = new CancellationTokenSource();
            // Deliberately not awaited; the task is kept so StopCoreAsync can cancel it and wait
            // for it to finish.
            _monitorTask = MonitorAsync(_manager, _torrent, _monitorCancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException lands here, including a TaskCanceledException from an
            // HTTP timeout when no cached torrent allowed the fallback; the state is cleaned up,
            // Stopped is published and the exception is rethrown to the caller.
            await StopCoreAsync(publishStatus: false).ConfigureAwait(false);
            Publish(new P2PStatusSnapshot(
                P2PUpdateState.Stopped,
                "Обновление остановлено.", 0, 0, 0, 0, 0, _torrent?.Size ?? 0, 0, 0, 0, null));
            throw;
        }
        catch (Exception exception)
        {
            // Other failures are not rethrown; callers learn of them only through the Error
            // snapshot with a message from GetFriendlyErrorMessage.
            await StopCoreAsync(publishStatus: false).ConfigureAwait(false);
            Publish(new P2PStatusSnapshot(
                P2PUpdateState.Error,
                GetFriendlyErrorMessage(exception), 0, 0, 0, 0, 0, _torrent?.Size ?? 0, 0, 0, 0, null));
        }
        finally
        {
            _operationLock.Release();
        }
    }

    /// <summary>
    /// Does nothing after disposal; otherwise publishes Stopping and then Stopped around the
    /// teardown.
    /// </summary>
    public async Task StopAsync()
    {
        if (_disposed)
        {
            return;
        }

        // No cancellation token, so a stop queues behind an in-flight start, which may still be
        // downloading metadata for up to the 45-second timeout.
        await _operationLock.WaitAsync().ConfigureAwait(false);
        try
        {
            await StopCoreAsync(publishStatus: true).ConfigureAwait(false);
        }
        finally
        {
            _operationLock.Release();
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // StopAsync must run before _disposed is set, because StopAsync returns immediately once
        // _disposed is true.
        await StopAsync().ConfigureAwait(false);
        _disposed = true;
        _httpClient.Dispose();
        _operationLock.Dispose();
    }

    // The verified/downloaded bytes are already on disk; the next launcher start recovers them
    // through MonoTorrent's normal check/resume flow.
    public void DisposeForProcessExit()
    {
        if (_disposed)
        {
            return;
        }

        // Set first so repeated calls return at once; the engine and manager are not stopped or
        // disposed here, and the monitor is only signalled, not awaited.
        _disposed = true;
        try
        {
            _monitorCancellation?.Cancel();
        }
        catch
        {
            // Exit must not fail because an already-disposed timer/CTS raced to cancellation.
        }
        _httpClient.Dispose();
    }

    private ClientEngine CreateEngine(P2PUpdateOptions options)
    {
        // Fast-resume and DHT cache data are auto-saved into _cacheDirectory with
        // FastResumeMode.Accurate; DHT and both IPv4 and IPv6 listeners share the configured port,
        // and web seeds are set with zero delay and zero speed trigger.
        EngineSettings settings = new EngineSettingsBuilder
        {
            AllowLocalPeerDiscovery = true,
            AllowPortForwarding = true,
            AutoSaveLoadDhtCache = true,
            AutoSaveLoadFastResume = true,
            CacheDirectory = _cacheDirectory,
            DhtEndPoint = new IPEndPoint(IPAddress.Any, options.ListenPort),
            FastResumeMode = FastResumeMode.Accurate,
            ListenEndPoints = new Dictionary<string, IPEndPoint>
            {
                ["ipv4"] = new IPEndPoint(IPAddress.Any, options.ListenPort),
                ["ipv6"] = new IPEndPoint(IPAddress.IPv6Any, options.ListenPort)
            },
            MaximumConnections = options.MaximumConnections,
            MaximumDownloadRate = options.MaximumDownloadRateBytes,
            MaximumUploadRate = options.MaximumUploadRateBytes,

            // Avoid creating a second temporary file for every large asset.
            UsePartialFiles = false,
            WebSeedConnectionTimeout = TimeSpan.FromSeconds(20),
            WebSeedDelay = TimeSpan.Zero,
            WebSeedSpeedTrigger = 0
        }.ToSettings();

        return new ClientEngine(settings);
    }

    private async Task MonitorAsync(
        TorrentManager manager,
        Torrent torrent,
        CancellationToken cancellationToken)
    {
        // Time at which the downloading-with-no-sources condition was first seen; cleared as soon
        // as the condition stops holding.
        DateTimeOffset? noSourcesSince = null;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // On error the loop publishes once and exits, leaving the manager and engine in
                // place until the next StopCoreAsync.
                if (manager.State == TorrentState.Error)
                {
                    string error = manager.Error?.Exception?.Message ?? "неизвестная ошибка BitTorrent";
                    Publish(CreateSnapshot(manager, torrent, "Ошибка P2P: " + error, P2PUpdateState.Error));
                    return;
                }

                if (manager.Complete || manager.State == TorrentState.Seeding)
                {
                    // While seeding the loop keeps running and republishes the Seeding snapshot
                    // every interval.
                    if (_continueSeeding)
                    {
                        Publish(CreateSnapshot(manager, torrent, "Файлы актуальны. Раздача другим игрокам активна.",
                            P2PUpdateState.Seeding));
                    }
                    else
                    {
                        // The manager is stopped from inside the loop, but the engine stays alive
                        // until StopCoreAsync, which then skips StopAsync because the state is
                        // already Stopped.
                        await manager.StopAsync().ConfigureAwait(false);
                        Publish(CreateSnapshot(manager, torrent, "Файлы игры актуальны.",
                            P2PUpdateState.Completed));
                        return;
                    }
                }
                else
                {
                    bool noKnownSources = manager.State == TorrentState.Downloading
                                          && manager.OpenConnections == 0
                                          && manager.Monitor.DownloadRate == 0;
                    // Keeps the earliest timestamp while the condition persists, so the duration
                    // measures continuous time without sources.
                    noSourcesSince = noKnownSources ? noSourcesSince ?? DateTimeOffset.UtcNow : null;
                    // Example: first seen at t=0, with polls about 0.7 s apart, the first poll at
                    // or past 15 s (about the 22nd interval, t≈15.4 s) switches to the no-sources
                    // message; any connection or incoming data resets it.
                    string message = noSourcesSince is not null
                                     && DateTimeOffset.UtcNow - noSourcesSince.Value >= TimeSpan.FromSeconds(15)
                        ? GetNoSourcesMessage(torrent)
                        : GetStateMessage(manager.State);

                    Publish(CreateSnapshot(manager, torrent, message));
                }
                // Cancellation during the delay throws OperationCanceledException, caught below as
                // the normal stop path.
                await Task.Delay(StatusInterval, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Expected during an explicit stop.
        }
        catch (Exception exception)
        {
            // Any unexpected exception ends the loop after publishing an Error snapshot built from
            // the manager's current figures.
            Publish(CreateSnapshot(manager, torrent, GetFriendlyErrorMessage(exception),
                P2PUpdateState.Error));
        }
    }

    private async Task StopCoreAsync(bool publishStatus)
    {
        // Fields are cleared before any await so the snapshot of monitor state being torn down
        // cannot be picked up again.
        CancellationTokenSource? monitorCancellation = _monitorCancellation;
        Task? monitorTask = _monitorTask;
        _monitorCancellation = null;
        _monitorTask = null;

        // Cancelling first keeps the loop from publishing more progress over the Stopping and
        // Stopped snapshots.
        monitorCancellation?.Cancel();

        if (publishStatus && _manager is not null)
        {
            Publish(CreateSnapshot(_manager, _torrent, "Остановка P2P…", P2PUpdateState.Stopping));
        }

        // Skipped when the manager is already stopped, for example after the monitor stopped it on
        // completion.
        if (_manager is not null && _manager.State != TorrentState.Stopped)
        {
            try
            {
                await _manager.StopAsync().ConfigureAwait(false);
            }
            catch
            {
                // Engine disposal below is the authoritative cleanup path.
            }
        }

        // Skips the wait when this code is running as the monitor task itself, where awaiting its
        // own completion would never finish.
        if (monitorTask is not null && Task.CurrentId != monitorTask.Id)
        {
            try
            {
                await monitorTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Expected after monitor cancellation.
            }
        }
        // Disposed only after the monitor has finished, so its Task.Delay never observes a
        // disposed source.
        monitorCancellation?.Dispose();

        // Engine disposal releases the listeners and manager; _torrent is kept for the size shown
        // in later snapshots.
        _engine?.Dispose();
        _engine = null;
        _manager = null;

        if (publishStatus)
        {
            Publish(new P2PStatusSnapshot(
                P2PUpdateState.Stopped,
                "P2P остановлен. Докачку можно продолжить позже.",
                0, 0, 0, 0, 0, _torrent?.Size ?? 0, 0, 0, _torrent?.HttpSeeds.Count ?? 0, null));
        }
    }

    private async Task DownloadTorrentMetadataAsync(
        Uri uri,
        string destinationPath,
        CancellationToken cancellationToken)
    {
        using HttpResponseMessage response = await _httpClient
            .GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        // A non-success status throws HttpRequestException carrying StatusCode, which both allows
        // the cached fallback and lets GetFriendlyErrorMessage show the numeric code.
        response.EnsureSuccessStatusCode();

        long? declaredSize = response.Content.Headers.ContentLength;
        // With no Content-Length the lifted comparison is false and only the streamed check below
        // applies.
        if (declaredSize > MaximumTorrentMetadataBytes)
        {
            throw new InvalidDataException("Удалённый torrent-файл превышает допустимый размер 10 МБ.");
        }

        await using Stream input = await response.Content.ReadAsStreamAsync(cancellationToken)
            .ConfigureAwait(false);
        // FileMode.Create truncates any leftover temp file from an earlier attempt.
        await using FileStream output = new(
            destinationPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 64 * 1024,
            options: FileOptions.Asynchronous | FileOptions.SequentialScan);

        byte[] buffer = new byte[64 * 1024];
        long total = 0;
        while (true)
        {
            int read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            total += read;
            // The check runs before writing, so the file never exceeds the cap: a body of exactly
            // 10,485,760 bytes passes, one byte more throws.
            if (total > MaximumTorrentMetadataBytes)
            {
                throw new InvalidDataException("Удалённый torrent-файл превышает допустимый размер 10 МБ.");
            }
            await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }

        // An empty body is rejected here instead of reaching Torrent.LoadAsync.
        if (total == 0)
        {
            throw new InvalidDataException("Сервер вернул пустой torrent-файл.");
        }
    }

    private static P2PStatusSnapshot CreateSnapshot(
        TorrentManager manager,
        Torrent? torrent,
        string message,
        P2PUpdateState? stateOverride = null)
    {
        long total = torrent?.Size ?? 0;
        // Progress is clamped to 0–100 before it feeds both the snapshot and the remaining-bytes
        // estimate.
        double progress = Math.Clamp(manager.Progress, 0d, 100d);
        long downloadRate = manager.Monitor.DownloadRate;
        // Example: a 2,000,000,000-byte torrent at 75 % leaves 500,000,000 bytes; at 5,000,000 B/s
        // the ETA is 100 s. The Math.Min cap keeps TimeSpan.FromSeconds from overflowing.
        double remainingBytes = total * (1d - progress / 100d);
        TimeSpan? eta = downloadRate > 0 && remainingBytes > 0
            ? TimeSpan.FromSeconds(Math.Min(remainingBytes / downloadRate, TimeSpan.MaxValue.TotalSeconds))
            : null;

        // The tracker count sums URLs across all announce tiers.
        return new P2PStatusSnapshot(
            stateOverride ?? MapState(manager.State),
            message,
            progress,
            downloadRate,
            manager.Monitor.UploadRate,
            manager.Monitor.DataBytesReceived,
            manager.Monitor.DataBytesSent,
            total,
            manager.OpenConnections,
            torrent?.AnnounceUrls.Sum(static tier => tier.Count) ?? 0,
            torrent?.HttpSeeds.Count ?? 0,
            eta);
    }

    /// <summary>
    /// States without an explicit arm map to Ready.
    /// </summary>
    private static P2PUpdateState MapState(TorrentState state)
    {
        return state switch
        {
            TorrentState.Hashing or TorrentState.HashingPaused or TorrentState.FetchingHashes
                => P2PUpdateState.CheckingFiles,
            TorrentState.Starting or TorrentState.Downloading or TorrentState.Metadata
                => P2PUpdateState.Downloading,
            TorrentState.Seeding => P2PUpdateState.Seeding,
            TorrentState.Stopping => P2PUpdateState.Stopping,
            TorrentState.Stopped or TorrentState.Paused => P2PUpdateState.Stopped,
            TorrentState.Error => P2PUpdateState.Error,
            _ => P2PUpdateState.Ready
        };
    }

    private static string GetStateMessage(TorrentState state)
    {
        return state switch
        {
            TorrentState.Hashing or TorrentState.HashingPaused or TorrentState.FetchingHashes
                => "Проверка блоков и поиск недостающих файлов…",
            TorrentState.Starting or TorrentState.Metadata => "Подключение к трекерам, DHT и пирам…",
            TorrentState.Downloading => "Загрузка и раздача проверенных блоков…",
            TorrentState.Paused => "Обновление приостановлено.",
            TorrentState.Stopped or TorrentState.Stopping => "P2P остановлен.",
            _ => "Подготовка P2P-обновления…"
        };
    }

    /// <summary>
    /// Chooses the message by whether the torrent lists any HTTP seeds, since with none only peers
    /// can supply data.
    /// </summary>
    private static string GetNoSourcesMessage(Torrent torrent)
    {
        if (torrent.HttpSeeds.Count != 0)
        {
            return "Нет доступных пиров или web-seed. Проверьте сервер раздачи.";
        }

        return "Нет источников: 0 пиров, официальный web-seed не указан в torrent.";
    }

    /// <summary>
    /// The first matching arm wins, so the HttpRequestException arm with a status code must stay
    /// ahead of the general HttpRequestException arm.
    /// </summary>
    private static string GetFriendlyErrorMessage(Exception exception)
    {
        return exception switch
        {
            HttpRequestException http when http.StatusCode is not null
                => $"Не удалось получить torrent-файл: сервер ответил {(int)http.StatusCode.Value}.",
            HttpRequestException => "Не удалось подключиться к серверу обновлений.",
            TaskCanceledException => "Сервер обновлений не ответил вовремя.",
            JsonException => "Ошибка в launcher.p2p.json: " + exception.Message,
            InvalidDataException => exception.Message,
            TorrentException => "Некорректный torrent-файл: " + exception.Message,
            UnauthorizedAccessException => "Нет доступа к файлам игры. Закройте игру или запустите лаунчер с необходимыми правами.",
            IOException => "Ошибка работы с файлами игры: " + exception.Message,
            _ => "Ошибка P2P-обновления: " + exception.Message
        };
    }

    private static bool IsMetadataConnectionFailure(Exception exception, CancellationToken cancellationToken)
    {
        // && binds tighter than ||, so every HttpRequestException qualifies, while
        // TaskCanceledException qualifies only when the caller's token is not cancelled, meaning
        // an HTTP timeout.
        return exception is HttpRequestException
               || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested;
    }

    private static string GetLauncherFileName()
    {
        string? processPath = Environment.ProcessPath;
        // Falls back to a fixed name when the process path is unavailable; the name is passed to
        // TorrentContentValidator.Validate.
        return string.IsNullOrWhiteSpace(processPath) ? "KF_Launcher.exe" : Path.GetFileName(processPath);
    }

    private static void TryDeleteFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Cleanup is opportunistic; removing the file is unnecessary for successful downloads.
        }
    }

    private void Publish(P2PStatusSnapshot snapshot) => StatusChanged?.Invoke(this, snapshot);

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
    }
}
