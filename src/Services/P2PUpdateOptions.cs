/*
 * Reads the P2P update settings from a JSON file in the game folder, matching property names
 * regardless of case. A missing file, a file whose content is the JSON literal null, and a torrent
 * address that is not absolute are all refused with an exception. Numeric settings are not
 * checked, and any left out of the file stay 0.
 */
using System.IO;
using System.Text.Json;

namespace CalreRix.KF.Launcher.Services;

/// <summary>
/// Settings of the P2P update, read from launcher.p2p.json in the game root; rate limits of 0 mean
/// unlimited.
/// </summary>
public sealed class P2PUpdateOptions
{
    public const string FileName = "launcher.p2p.json";

    /// <summary>
    /// Created once and shared by every Load call.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new() { PropertyNameCaseInsensitive = true };

    public string TorrentUrl { get; init; } = string.Empty;
    public int ListenPort { get; init; }
    public int MaximumConnections { get; init; }
    public int MaximumDownloadRateBytes { get; init; }
    public int MaximumUploadRateBytes { get; init; }
    public int UploadSlots { get; init; }

    public static P2PUpdateOptions Load(string gameRoot)
    {
        var path = Path.Combine(gameRoot, FileName);
        if (!File.Exists(path))
        {
            throw new InvalidDataException("Не найден файл настроек " + FileName + " в папке игры.");
        }

        var options = JsonSerializer.Deserialize<P2PUpdateOptions>(File.ReadAllText(path), SerializerOptions)
            ?? throw new JsonException("файл пуст.");
        // A relative address such as "files/update.torrent" fails here.
        if (!Uri.TryCreate(options.TorrentUrl, UriKind.Absolute, out _))
        {
            throw new JsonException("torrentUrl должен быть полным адресом torrent-файла.");
        }
        return options;
    }
}
