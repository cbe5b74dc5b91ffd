// Stand-in for the MonoTorrent package's Torrent (the registry here does not serve MonoTorrent): loads
// BitTorrent v1 metainfo files. Left out: magnet links, BitTorrent v2, info hashes, torrent creation.
using System.Globalization;
using System.Text;

namespace MonoTorrent;

public sealed class TorrentException : Exception
{
    public TorrentException(string message) : base(message)
    {
    }
}

public sealed class TorrentFile
{
    internal TorrentFile(string path, long length, long offset)
    {
        Path = path;
        Length = length;
        Offset = offset;
    }

    /// <summary>Relative to the torrent root, segments joined with '/'.</summary>
    public string Path { get; }

    public long Length { get; }

    /// <summary>Where the file's first byte stands in the torrent's data.</summary>
    internal long Offset { get; }
}

public sealed class Torrent
{
    private Torrent(Dictionary<string, object> metainfo)
    {
        var info = Get<Dictionary<string, object>>(metainfo, "info");
        Name = Text(Get<byte[]>(info, "name"));
        var pieceLength = Get<long>(info, "piece length");
        PieceHashes = Get<byte[]>(info, "pieces");
        if (pieceLength is <= 0 or > int.MaxValue || PieceHashes.Length % 20 != 0)
            throw new TorrentException("Invalid 'piece length' or 'pieces'.");
        PieceLength = (int)pieceLength;

        var files = new List<TorrentFile>();
        IsMultiFile = info.ContainsKey("files");
        if (IsMultiFile)
        {
            foreach (var entry in Get<List<object>>(info, "files"))
            {
                var file = entry as Dictionary<string, object> ?? throw new TorrentException("Invalid file entry.");
                var segments = Get<List<object>>(file, "path")
                    .Select(segment => segment is byte[] bytes ? Text(bytes) : throw new TorrentException("Invalid file path."));
                files.Add(new TorrentFile(string.Join('/', segments), Length(file), Size));
                Size += files[^1].Length;
            }
        }
        else
        {
            files.Add(new TorrentFile(Name, Length(info), 0));
            Size = files[0].Length;
        }
        Files = files;
        if ((Size + PieceLength - 1) / PieceLength != PieceHashes.Length / 20)
            throw new TorrentException("The piece count does not match the size of the files.");

        IsPrivate = info.TryGetValue("private", out var isPrivate) && isPrivate is 1L;
        AnnounceUrls = metainfo.TryGetValue("announce-list", out var tiers) && tiers is List<object> tierList
            ? tierList.OfType<List<object>>().Select(tier => (IList<string>)tier.OfType<byte[]>().Select(Text).ToList()).ToList()
            : metainfo.TryGetValue("announce", out var announce) && announce is byte[] url
                ? [new List<string> { Text(url) }]
                : [];
        var seeds = metainfo.TryGetValue("url-list", out var urlList)
            ? urlList is List<object> list ? list.OfType<byte[]>() : urlList is byte[] single ? [single] : []
            : [];
        HttpSeeds = seeds.Select(seed => Uri.TryCreate(Text(seed), UriKind.Absolute, out var uri) ? uri : null)
            .OfType<Uri>().ToList();
    }

    public string Name { get; }

    public IList<TorrentFile> Files { get; }

    public long Size { get; }

    public bool IsPrivate { get; }

    public IList<IList<string>> AnnounceUrls { get; }

    public IList<Uri> HttpSeeds { get; }

    /// <summary>
    /// Internal in this stub, whereas MonoTorrent's Torrent exposes PieceLength publicly.
    /// </summary>
    internal int PieceLength { get; }

    /// <summary>The SHA-1 of every piece, 20 bytes each.</summary>
    internal byte[] PieceHashes { get; }

    internal bool IsMultiFile { get; }

    public static async Task<Torrent> LoadAsync(string path)
    {
        var data = await File.ReadAllBytesAsync(path).ConfigureAwait(false);
        var position = 0;
        var metainfo = Decode(data, ref position) as Dictionary<string, object>;
        if (metainfo is null || position != data.Length)
            throw new TorrentException("The file is not a bencoded dictionary.");
        return new Torrent(metainfo);
    }

    private static T Get<T>(Dictionary<string, object> dictionary, string key)
        => dictionary.TryGetValue(key, out var value) && value is T typed
            ? typed
            : throw new TorrentException($"'{key}' is missing or has the wrong type.");

    private static long Length(Dictionary<string, object> file)
        => Get<long>(file, "length") is var length and >= 0 ? length : throw new TorrentException("Negative file length.");

    private static string Text(byte[] bytes) => Encoding.UTF8.GetString(bytes);

    /// <summary>
    /// Bencode: integers as long, strings as byte[], lists as List&lt;object&gt;, dictionaries keyed by
    /// UTF-8 text.
    /// </summary>
    private static object Decode(byte[] data, ref int position)
    {
        if (position >= data.Length)
            throw new TorrentException("Unexpected end of data.");
        switch (data[position])
        {
            case (byte)'i':
                var end = Array.IndexOf(data, (byte)'e', position);
                var number = end < 0 ? null : Encoding.ASCII.GetString(data, position + 1, end - position - 1);
                if (!long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var value))
                    throw new TorrentException("Invalid integer.");
                position = end + 1;
                return value;
            case (byte)'l':
                var list = new List<object>();
                for (position++; position < data.Length && data[position] != 'e';)
                    list.Add(Decode(data, ref position));
                position++;
                return list;
            case (byte)'d':
                var dictionary = new Dictionary<string, object>(StringComparer.Ordinal);
                for (position++; position < data.Length && data[position] != 'e';)
                {
                    var key = Decode(data, ref position) as byte[] ?? throw new TorrentException("Dictionary key is not a string.");
                    dictionary[Text(key)] = Decode(data, ref position);
                }
                position++;
                return dictionary;
            case >= (byte)'0' and <= (byte)'9':
                var colon = Array.IndexOf(data, (byte)':', position);
                if (colon < 0 || !int.TryParse(data.AsSpan(position, colon - position), NumberStyles.None, CultureInfo.InvariantCulture, out var length)
                    || length > data.Length - colon - 1)
                    throw new TorrentException("Invalid string length.");
                position = colon + 1 + length;
                return data[(colon + 1)..position];
            default:
                throw new TorrentException("Unexpected byte in bencoded data.");
        }
    }
}
