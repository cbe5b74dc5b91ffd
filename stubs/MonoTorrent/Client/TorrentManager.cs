// Stand-in for the MonoTorrent package's TorrentManager (the registry here does not serve MonoTorrent):
// checks the SHA-1 of every piece on disk, then fetches the missing pieces from the torrent's web seeds
// (BEP 19) with HTTP range requests and writes them in place. Not rebuilt: peer connections and
// uploading, trackers, DHT, fast resume; so nothing is ever sent to others.
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace MonoTorrent.Client;

public enum TorrentState
{
    Stopped,
    Paused,
    Starting,
    Downloading,
    Seeding,
    Hashing,
    HashingPaused,
    Stopping,
    Error,
    Metadata,
    FetchingHashes
}

public sealed class TorrentError
{
    internal TorrentError(Exception exception) => Exception = exception;

    public Exception Exception { get; }
}

public sealed class ConnectionMonitor
{
    private long _windowStart = Environment.TickCount64;
    private long _windowBytes;
    private long _lastReceived;
    private long _rate;

    /// <summary>Bytes per second over the last full second; 0 once nothing arrived for two seconds.</summary>
    public long DownloadRate => Environment.TickCount64 - _lastReceived > 2000 ? 0 : _rate;

    /// <summary>
    /// Always 0 in this stub, as is DataBytesSent below. In MonoTorrent both measure data uploaded
    /// to peers.
    /// </summary>
    public long UploadRate => 0;

    public long DataBytesReceived { get; private set; }

    public long DataBytesSent => 0;

    internal void AddReceived(int count)
    {
        var now = Environment.TickCount64;
        DataBytesReceived += count;
        _windowBytes += count;
        _lastReceived = now;
        if (now - _windowStart >= 1000)
        {
            _rate = _windowBytes * 1000 / (now - _windowStart);
            _windowStart = now;
            _windowBytes = 0;
        }
    }
}

public sealed class TorrentManager
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(10);

    private readonly Torrent _torrent;
    private readonly string _directory;
    private readonly HttpClient _httpClient;
    private readonly bool[] _verified;
    private int _verifiedCount;
    private CancellationTokenSource? _cancellation;
    private Task? _worker;

    internal TorrentManager(Torrent torrent, string saveDirectory, TorrentSettings settings, HttpClient httpClient)
    {
        _torrent = torrent;
        _directory = settings.CreateContainingDirectory && torrent.IsMultiFile
            ? Path.Combine(saveDirectory, torrent.Name)
            : saveDirectory;
        _httpClient = httpClient;
        _verified = new bool[torrent.PieceHashes.Length / 20];
    }

    public TorrentState State { get; private set; } = TorrentState.Stopped;

    public bool Complete => _verifiedCount == _verified.Length;

    /// <summary>Share of the pieces checked good, 0 to 100.</summary>
    public double Progress => _verified.Length == 0 ? 100 : _verifiedCount * 100.0 / _verified.Length;

    /// <summary>
    /// In this stub the value is only 0 or 1, and it is 1 while a web-seed fetch runs. MonoTorrent
    /// counts open peer connections.
    /// </summary>
    public int OpenConnections { get; private set; }

    public TorrentError? Error { get; private set; }

    public ConnectionMonitor Monitor { get; } = new();

    public Task StartAsync()
    {
        if (State is TorrentState.Stopped or TorrentState.Error)
        {
            Error = null;
            State = TorrentState.Hashing;
            _cancellation = new CancellationTokenSource();
            var token = _cancellation.Token;
            _worker = Task.Run(() => RunAsync(token));
        }
        return Task.CompletedTask;
    }

    public async Task StopAsync()
    {
        var worker = _worker;
        if (worker is null)
        {
            return;
        }

        State = TorrentState.Stopping;
        _cancellation?.Cancel();
        await worker.ConfigureAwait(false);
        State = TorrentState.Stopped;
    }

    private async Task RunAsync(CancellationToken token)
    {
        try
        {
            CheckPieces(token);
            while (!Complete)
            {
                State = TorrentState.Downloading;
                foreach (var seed in _torrent.HttpSeeds)
                {
                    await DownloadFromSeedAsync(seed, token).ConfigureAwait(false);
                }
                if (!Complete)
                {
                    await Task.Delay(RetryDelay, token).ConfigureAwait(false);
                }
            }
            State = TorrentState.Seeding;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Error = new TorrentError(exception);
            State = TorrentState.Error;
        }
    }

    private void CheckPieces(CancellationToken token)
    {
        var buffer = new byte[_torrent.PieceLength];
        _verifiedCount = 0;
        for (var piece = 0; piece < _verified.Length; piece++)
        {
            token.ThrowIfCancellationRequested();
            _verified[piece] = ReadPiece(piece, buffer) && HashMatches(piece, buffer);
            if (_verified[piece])
            {
                _verifiedCount++;
            }
        }
    }

    private async Task DownloadFromSeedAsync(Uri seed, CancellationToken token)
    {
        var buffer = new byte[_torrent.PieceLength];
        for (var piece = 0; piece < _verified.Length; piece++)
        {
            if (_verified[piece])
            {
                continue;
            }

            try
            {
                OpenConnections = 1;
                foreach (var (file, fileOffset, bufferOffset, count) in Spans(piece))
                {
                    await FetchAsync(FileUri(seed, file), fileOffset, buffer.AsMemory(bufferOffset, count), token)
                        .ConfigureAwait(false);
                }
            }
            catch (Exception exception) when (exception is HttpRequestException or IOException or InvalidDataException
                                              || exception is TaskCanceledException && !token.IsCancellationRequested)
            {
                // This seed does not answer; the next one is tried.
                return;
            }
            finally
            {
                OpenConnections = 0;
            }

            // Data that does not match the torrent never reaches the disk.
            if (!HashMatches(piece, buffer))
            {
                return;
            }
            WritePiece(piece, buffer);
            _verified[piece] = true;
            _verifiedCount++;
        }
    }

    private async Task FetchAsync(Uri uri, long offset, Memory<byte> destination, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        request.Headers.Range = new RangeHeaderValue(offset, offset + destination.Length - 1);
        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        if (response.StatusCode != HttpStatusCode.PartialContent)
        {
            throw new InvalidDataException("The web seed does not serve byte ranges.");
        }

        await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        while (destination.Length > 0)
        {
            var read = await stream.ReadAsync(destination, token).ConfigureAwait(false);
            if (read == 0)
            {
                throw new InvalidDataException("The web seed sent less than asked.");
            }
            Monitor.AddReceived(read);
            destination = destination[read..];
        }
    }

    /// <summary>
    /// BEP 19: a seed URL ending in '/' names a folder holding the torrent's name; a multi-file
    /// torrent's files lie under it by their paths.
    /// </summary>
    private Uri FileUri(Uri seed, TorrentFile file)
    {
        var url = seed.AbsoluteUri;
        if (url.EndsWith('/'))
        {
            url += Uri.EscapeDataString(_torrent.Name);
        }
        if (_torrent.IsMultiFile)
        {
            url += "/" + string.Join('/', file.Path.Split('/').Select(Uri.EscapeDataString));
        }
        return new Uri(url);
    }

    private bool ReadPiece(int piece, byte[] buffer)
    {
        foreach (var (file, fileOffset, bufferOffset, count) in Spans(piece))
        {
            var path = Path.Combine(_directory, file.Path);
            if (!File.Exists(path))
            {
                return false;
            }

            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            if (stream.Length < fileOffset + count)
            {
                return false;
            }
            stream.Position = fileOffset;
            stream.ReadExactly(buffer, bufferOffset, count);
        }
        return true;
    }

    private void WritePiece(int piece, byte[] buffer)
    {
        foreach (var (file, fileOffset, bufferOffset, count) in Spans(piece))
        {
            var path = Path.Combine(_directory, file.Path);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
            stream.Position = fileOffset;
            stream.Write(buffer, bufferOffset, count);
        }
    }

    private bool HashMatches(int piece, byte[] buffer)
        => SHA1.HashData(buffer.AsSpan(0, PieceSize(piece)))
            .AsSpan()
            .SequenceEqual(_torrent.PieceHashes.AsSpan(piece * 20, 20));

    private int PieceSize(int piece) => (int)Math.Min(_torrent.PieceLength, _torrent.Size - (long)piece * _torrent.PieceLength);

    /// <summary>The parts of the files that a piece covers, in order.</summary>
    private IEnumerable<(TorrentFile File, long FileOffset, int BufferOffset, int Count)> Spans(int piece)
    {
        var start = (long)piece * _torrent.PieceLength;
        var end = start + PieceSize(piece);
        foreach (var file in _torrent.Files)
        {
            var from = Math.Max(start, file.Offset);
            var to = Math.Min(end, file.Offset + file.Length);
            if (from < to)
            {
                yield return (file, from - file.Offset, (int)(from - start), (int)(to - from));
            }
        }
    }
}
