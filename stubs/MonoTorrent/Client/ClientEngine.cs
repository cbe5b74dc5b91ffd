// Stand-in for the MonoTorrent package's engine and settings (the registry here does not serve
// MonoTorrent). The engine only hands torrents to TorrentManager, which checks them and fetches them
// from web seeds. Not rebuilt: trackers, DHT, peer exchange, local peer discovery, port forwarding,
// listening for peers, rate limits, fast resume; their settings are accepted and left unused.
using System.Net;

namespace MonoTorrent.Client;

public enum FastResumeMode
{
    Accurate
}

public sealed class EngineSettings
{
    internal EngineSettings(TimeSpan webSeedConnectionTimeout) => WebSeedConnectionTimeout = webSeedConnectionTimeout;

    public TimeSpan WebSeedConnectionTimeout { get; }
}

public sealed class EngineSettingsBuilder
{
    public bool AllowLocalPeerDiscovery { get; set; }
    public bool AllowPortForwarding { get; set; }
    public bool AutoSaveLoadDhtCache { get; set; }
    public bool AutoSaveLoadFastResume { get; set; }
    public string CacheDirectory { get; set; } = string.Empty;
    public IPEndPoint? DhtEndPoint { get; set; }
    public FastResumeMode FastResumeMode { get; set; }
    public Dictionary<string, IPEndPoint> ListenEndPoints { get; set; } = [];
    public int MaximumConnections { get; set; }
    public int MaximumDownloadRate { get; set; }
    public int MaximumUploadRate { get; set; }
    public bool UsePartialFiles { get; set; }
    public TimeSpan WebSeedConnectionTimeout { get; set; } = TimeSpan.FromSeconds(30);
    public TimeSpan WebSeedDelay { get; set; }
    public int WebSeedSpeedTrigger { get; set; }

    public EngineSettings ToSettings() => new(WebSeedConnectionTimeout);
}

public sealed class TorrentSettings
{
    internal TorrentSettings(bool createContainingDirectory) => CreateContainingDirectory = createContainingDirectory;

    public bool CreateContainingDirectory { get; }
}

public sealed class TorrentSettingsBuilder
{
    public bool AllowDht { get; set; }
    public bool AllowPeerExchange { get; set; }
    public bool CreateContainingDirectory { get; set; } = true;
    public int MaximumConnections { get; set; }
    public int MaximumDownloadRate { get; set; }
    public int MaximumUploadRate { get; set; }
    public int UploadSlots { get; set; }

    public TorrentSettings ToSettings() => new(CreateContainingDirectory);
}

public sealed class ClientEngine : IDisposable
{
    private readonly HttpClient _httpClient;

    public ClientEngine(EngineSettings settings)
    {
        // The timeout covers the wait for a web seed's response headers; the body is read afterwards.
        _httpClient = new HttpClient { Timeout = settings.WebSeedConnectionTimeout };
    }

    public Task<TorrentManager> AddAsync(Torrent torrent, string saveDirectory, TorrentSettings settings)
        => Task.FromResult(new TorrentManager(torrent, saveDirectory, settings, _httpClient));

    public void Dispose() => _httpClient.Dispose();
}
