/*
 * Shared helpers for the launcher tests. A module initializer points the launcher's data folder at
 * a temp folder and enables code pages. Other helpers give fresh temp folders, free ports, and a
 * small bencode writer that builds multi-file torrents. FileServer is an HttpListener that serves
 * byte arrays by path, with single range requests, so it can act as a torrent web seed.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MonoTorrent;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CalreRix.KF.Launcher.Tests;

internal static class TestSupport
{
    // Keeps the launcher's caches (p2p/, updates/, news.json) out of the user's folder; the folder
    // must exist, or LocalApplicationData comes back empty.
    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", NewFolder());
        // This makes Encoding.GetEncoding(1251) work in RevIniServiceTests.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    public static string NewFolder() => Directory.CreateTempSubdirectory("kf-launcher-").FullName;

    /// <summary>
    /// Builds &lt;LocalApplicationData&gt;/CalreRix/KillingFloorLauncher/&lt;parts&gt;, where the
    /// tests expect the services' caches.
    /// </summary>
    public static string LauncherData(params string[] parts)
        => Path.Combine([Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalreRix", "KillingFloorLauncher", .. parts]);

    /// <summary>
    /// Binding port 0 lets the system pick a free port, which is then released. Nothing listens on
    /// it until something binds it again.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>A multi-file torrent; paths are split on '/' into the file's path list.</summary>
    public static byte[] BuildTorrent(string name, IEnumerable<(string Path, byte[] Data)> files, int pieceLength = 1024, string? webSeed = null)
    {
        var data = files.ToList();
        // Bencode requires dictionary keys sorted by their raw bytes, and an ordinal
        // SortedDictionary gives that order for these ASCII keys.
        var info = new SortedDictionary<string, object>(StringComparer.Ordinal)
        {
            ["name"] = name,
            ["piece length"] = (long)pieceLength,
            ["pieces"] = data.SelectMany(file => file.Data).Chunk(pieceLength).SelectMany(SHA1.HashData).ToArray(),
            ["files"] = data.Select(file => new SortedDictionary<string, object>(StringComparer.Ordinal)
            {
                ["length"] = (long)file.Data.Length,
                ["path"] = file.Path.Split('/').ToList<object>()
            }).ToList<object>()
        };
        var root = new SortedDictionary<string, object>(StringComparer.Ordinal) { ["info"] = info };
        if (webSeed is not null)
            root["url-list"] = webSeed;
        return Encode(root);
    }

    public static async Task<Torrent> LoadTorrent(byte[] content)
    {
        var path = Path.Combine(NewFolder(), "t.torrent");
        await File.WriteAllBytesAsync(path, content);
        return await Torrent.LoadAsync(path);
    }

    /// <summary>
    /// A bencode writer: 1024 gives i1024e, and "KF" gives 2:KF, where the length counts UTF-8
    /// bytes. Dictionaries are written as d...e and lists as l...e. Any other type throws.
    /// </summary>
    private static byte[] Encode(object value) => value switch
    {
        long number => Encoding.ASCII.GetBytes($"i{number}e"),
        string text => Encode(Encoding.UTF8.GetBytes(text)),
        byte[] bytes => [.. Encoding.ASCII.GetBytes($"{bytes.Length}:"), .. bytes],
        IEnumerable<KeyValuePair<string, object>> map => [(byte)'d', .. map.SelectMany(pair => Encode(pair.Key).Concat(Encode(pair.Value))), (byte)'e'],
        IEnumerable<object> list => [(byte)'l', .. list.SelectMany(Encode), (byte)'e'],
        _ => throw new ArgumentException(value.GetType().Name)
    };
}

/// <summary>Serves Files on 127.0.0.1 by path, with single byte ranges; logs every request.</summary>
internal sealed class FileServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public FileServer()
    {
        Url = $"http://127.0.0.1:{TestSupport.FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // The accept loop runs in the background until the listener is closed.
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }
    public Dictionary<string, byte[]> Files { get; } = [];
    /// <summary>
    /// Each request is logged under a lock, because the loop runs on another thread.
    /// </summary>
    public List<string> Requests { get; } = [];

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync fails once Dispose closes the listener, and that ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            var path = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath);
            lock (Requests) Requests.Add(path);
            var response = context.Response;
            if (!Files.TryGetValue(path, out var body))
            {
                response.StatusCode = 404;
                response.Close();
                continue;
            }
            // Only a closed range of the form bytes=a-b is honoured. Any other request gets the
            // whole body with status 200.
            var range = Regex.Match(context.Request.Headers["Range"] ?? "", @"bytes=(\d+)-(\d+)");
            if (range.Success)
            {
                int from = int.Parse(range.Groups[1].Value), to = int.Parse(range.Groups[2].Value);
                response.StatusCode = 206;
                response.AddHeader("Content-Range", $"bytes {from}-{to}/{body.Length}");
                // The range end is inclusive, so bytes=1024-2047 returns 1024 bytes.
                body = body[from..(to + 1)];
            }
            response.ContentLength64 = body.Length;
            // Write failures, such as the client closing the connection, are ignored.
            try { await response.OutputStream.WriteAsync(body); response.Close(); }
            catch (HttpListenerException) { }
        }
    }

    public void Dispose() => _listener.Close();
}
