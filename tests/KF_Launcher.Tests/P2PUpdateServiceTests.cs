/*
 * Drives P2PUpdateService through a full update against a local FileServer, which serves both the
 * .torrent and the web seed that the torrent names. Each test writes launcher.p2p.json into a
 * fresh game root and starts the service. It then waits through RunAsync for a StatusChanged
 * snapshot in a chosen state, collecting every snapshot on the way. Afterwards the test checks the
 * last snapshot, the game files against _files, the requests the server logged, and the torrent
 * copy cached in the launcher data folder.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using CalreRix.KF.Launcher.Models;
using CalreRix.KF.Launcher.Services;
using Xunit;

namespace CalreRix.KF.Launcher.Tests;

/// <summary>
/// Runs the whole update against a .torrent and its web seed served on 127.0.0.1, in a temp game root.
/// </summary>
public sealed class P2PUpdateServiceTests : IDisposable
{
    /// <summary>
    /// The service keeps the last good .torrent here. Some tests compare this copy, and one relies
    /// on it once the server is gone.
    /// </summary>
    private static readonly string CachedTorrent = TestSupport.LauncherData("p2p", "current.torrent");

    // Pieces of 1 KiB cross the files' borders.
    private readonly (string Path, byte[] Data)[] _files =
    [
        ("System/KillingFloor.u", RandomNumberGenerator.GetBytes(3000)),
        ("Maps/KF-Farm.rom", RandomNumberGenerator.GetBytes(5500)),
        ("readme.txt", RandomNumberGenerator.GetBytes(700))
    ];
    private readonly FileServer _server = new();
    private readonly GameRootPaths _paths = new(TestSupport.NewFolder());
    /// <summary>
    /// The queue is concurrent because StatusChanged may be raised off the test thread. It keeps
    /// the snapshots from every run in the test.
    /// </summary>
    private readonly ConcurrentQueue<P2PStatusSnapshot> _snapshots = new();

    public P2PUpdateServiceTests()
    {
        // The web seed is the server's /seed/ folder, so file data is requested under
        // /seed/KF/<path>, where KF is the torrent name.
        ServeTorrent(TestSupport.BuildTorrent("KF", _files, webSeed: _server.Url + "seed/"));
        foreach (var (path, data) in _files)
            _server.Files["/seed/KF/" + path] = data;
        WriteOptions(_server.Url + "KF.torrent");
    }

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task DownloadsMissingFilesFromWebSeedAndCompletes()
    {
        // Error is also listed as a stop state, so a failing update ends the wait at once instead
        // of running into the timeout.
        var done = await RunAsync(continueSeeding: false, P2PUpdateState.Completed, P2PUpdateState.Error);

        Assert.Equal((P2PUpdateState.Completed, "Файлы игры актуальны.", 100d), (done.State, done.Message, done.Progress));
        // 9200 bytes is the whole content (3000 + 5500 + 700), since nothing was on disk yet.
        Assert.Equal(9200, done.BytesDownloaded);
        AssertGameFilesUpToDate();
        Assert.Equal(_server.Files["/KF.torrent"], File.ReadAllBytes(CachedTorrent));
    }

    [Fact]
    public async Task DamagedFileIsFoundByPieceCheckAndFetchedAgain()
    {
        WriteGameFile(_files[0].Path, _files[0].Data);
        WriteGameFile(_files[2].Path, _files[2].Data);
        var damaged = _files[1].Data.ToArray();
        // Byte 4000 of KF-Farm.rom is byte 3000 + 4000 = 7000 of the torrent, which falls inside
        // piece 6 (7000 / 1024 = 6).
        damaged[4000] ^= 0xFF;
        WriteGameFile(_files[1].Path, damaged);

        var done = await RunAsync(continueSeeding: false, P2PUpdateState.Completed, P2PUpdateState.Error);

        Assert.Equal(P2PUpdateState.Completed, done.State);
        AssertGameFilesUpToDate();
        // Only the damaged piece (bytes 6144-7167 of the torrent) is fetched again.
        Assert.Equal(1024, done.BytesDownloaded);
        // KillingFloor.u spans torrent bytes 0-2999, which are pieces 0-2. All of these hash
        // correctly, so its web seed path is never requested.
        Assert.DoesNotContain("/seed/KF/System/KillingFloor.u", _server.Requests);
    }

    [Fact]
    public async Task KeepsSeedingUntilStopped()
    {
        await using var service = new P2PUpdateService(_paths);
        // The test holds the service itself so it can stop it once Seeding is reached. The other
        // RunAsync overload would dispose it straight away.
        var seeding = await RunAsync(service, continueSeeding: true, P2PUpdateState.Seeding, P2PUpdateState.Error);

        await service.StopAsync();

        Assert.Equal(P2PUpdateState.Seeding, seeding.State);
        // Stopping must raise one more snapshot, in the Stopped state.
        Assert.Equal(P2PUpdateState.Stopped, _snapshots.Last().State);
        AssertGameFilesUpToDate();
    }

    [Fact]
    public async Task CarriesOnFromCachedTorrentWhenMetadataServerIsUnreachable()
    {
        // The first run leaves a cached torrent behind. Deleting readme.txt then gives the second
        // run something to fetch.
        await RunAsync(continueSeeding: false, P2PUpdateState.Completed);
        File.Delete(Path.Combine(_paths.GameRoot, "readme.txt"));
        // Nothing listens on a port that FreePort has just released, so fetching the torrent from
        // it fails.
        WriteOptions($"http://127.0.0.1:{TestSupport.FreePort()}/KF.torrent");

        var done = await RunAsync(continueSeeding: false, P2PUpdateState.Completed, P2PUpdateState.Error);

        Assert.Equal(P2PUpdateState.Completed, done.State);
        Assert.Contains(_snapshots, snapshot => snapshot.Message == "Сервер метаданных недоступен — продолжается сохранённая загрузка.");
        AssertGameFilesUpToDate();
    }

    [Fact]
    public async Task TorrentFailingValidationIsRefusedAndCachedTorrentKept()
    {
        await RunAsync(continueSeeding: false, P2PUpdateState.Completed);
        var good = File.ReadAllBytes(CachedTorrent);
        // The torrent's only file climbs out of the game root, so the run must fail before
        // anything is written.
        ServeTorrent(TestSupport.BuildTorrent("KF", [("../evil.exe", new byte[] { 1 })]));

        var error = await RunAsync(continueSeeding: false, P2PUpdateState.Error, P2PUpdateState.Completed);

        Assert.Equal((P2PUpdateState.Error, "Недопустимый путь в torrent: ../evil.exe"), (error.State, error.Message));
        Assert.Equal(good, File.ReadAllBytes(CachedTorrent));
        // This looks in the folder above the game root, where ../evil.exe would have landed.
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(_paths.GameRoot)!, "evil.exe")));
    }

    [Fact]
    public async Task MalformedTorrentIsReported()
    {
        // This is valid bencode, but info is an integer rather than a dictionary.
        ServeTorrent("d4:infoi1ee"u8.ToArray());

        var error = await RunAsync(continueSeeding: false, P2PUpdateState.Error, P2PUpdateState.Completed);

        Assert.StartsWith("Некорректный torrent-файл: ", error.Message);
    }

    [Fact]
    public async Task MalformedOptionsAreReported()
    {
        // The JSON is cut off, so reading the options fails.
        File.WriteAllText(Path.Combine(_paths.GameRoot, P2PUpdateOptions.FileName), "{ \"torrentUrl\": ");

        var error = await RunAsync(continueSeeding: false, P2PUpdateState.Error, P2PUpdateState.Completed);

        Assert.StartsWith("Ошибка в launcher.p2p.json: ", error.Message);
    }

    private async Task<P2PStatusSnapshot> RunAsync(bool continueSeeding, params P2PUpdateState[] until)
    {
        await using var service = new P2PUpdateService(_paths);
        return await RunAsync(service, continueSeeding, until);
    }

    private async Task<P2PStatusSnapshot> RunAsync(P2PUpdateService service, bool continueSeeding, params P2PUpdateState[] until)
    {
        // RunContinuationsAsynchronously keeps the awaiting test from resuming inside the
        // service's event handler.
        var reached = new TaskCompletionSource<P2PStatusSnapshot>(TaskCreationOptions.RunContinuationsAsynchronously);
        service.StatusChanged += (_, snapshot) =>
        {
            _snapshots.Enqueue(snapshot);
            // Later snapshots may match again, and TrySetResult ignores them.
            if (until.Contains(snapshot.State))
                reached.TrySetResult(snapshot);
        };
        await service.StartOrResumeAsync(continueSeeding);
        // Throws TimeoutException if none of the states is reached within 30 seconds.
        return await reached.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    private void ServeTorrent(byte[] content) => _server.Files["/KF.torrent"] = content;

    /// <summary>
    /// Overwrites any earlier options, so a test can point its next run at another URL.
    /// </summary>
    private void WriteOptions(string torrentUrl)
        => File.WriteAllText(Path.Combine(_paths.GameRoot, P2PUpdateOptions.FileName),
            $$"""{ "torrentUrl": "{{torrentUrl}}", "listenPort": 0, "maximumConnections": 10, "uploadSlots": 2 }""");

    private void WriteGameFile(string path, byte[] data)
    {
        var fullPath = Path.Combine(_paths.GameRoot, path);
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        File.WriteAllBytes(fullPath, data);
    }

    private void AssertGameFilesUpToDate()
    {
        foreach (var (path, data) in _files)
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_paths.GameRoot, path)));
    }
}
