using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using CalreRix.KF.Launcher.Models;

namespace CalreRix.KF.Launcher.Services;

/// <summary>
/// Loads the newest post of the site's news feed (RSS 2.0). The last loaded post is kept as a cache
/// and shown while the site cannot be reached; with no cache, LauncherNews.Fallback is shown.
/// </summary>
public sealed class NewsFeedService
{
    public const string FeedUrl = "https://calrerix.example/killing-floor/category/news/feed/";

    private readonly string _cachePath;
    private readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(20) };

    public NewsFeedService()
    {
        _cachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalreRix",
            "KillingFloorLauncher",
            "news.json");
    }

    /// <summary>
    /// Never throws for an unreachable site or a bad feed; the result says where the post came from.
    /// </summary>
    public async Task<LauncherNewsLoadResult> LoadLatestAsync()
    {
        try
        {
            var news = Parse(await _httpClient.GetStringAsync(FeedUrl).ConfigureAwait(false));
            SaveCache(news);
            return new LauncherNewsLoadResult(news, false, false, new Uri(FeedUrl).Host);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException
                                              or XmlException or InvalidDataException)
        {
            var cached = LoadCache();
            return cached is not null
                ? new LauncherNewsLoadResult(cached, true, false, "Сайт недоступен — показана сохранённая новость.")
                : new LauncherNewsLoadResult(LauncherNews.Fallback, false, true, "Сайт недоступен — новости не загружены.");
        }
    }

    internal static LauncherNews Parse(string content)
    {
        var item = XDocument.Parse(content).Root?.Element("channel")?.Element("item")
            ?? throw new InvalidDataException("В ленте новостей нет публикаций.");
        var title = item.Element("title")?.Value.Trim();
        var link = item.Element("link")?.Value.Trim();
        if (string.IsNullOrEmpty(title) || string.IsNullOrEmpty(link))
        {
            throw new InvalidDataException("У публикации нет заголовка или ссылки.");
        }

        // The description is HTML: tags become spaces, entities are decoded, runs of white space shrink
        // to one.
        var text = WebUtility.HtmlDecode(Regex.Replace(item.Element("description")?.Value ?? string.Empty, "<[^>]*>", " "));
        var excerpt = Regex.Replace(text, @"\s+", " ").Trim();
        DateTimeOffset? publishedAt = DateTimeOffset.TryParse(
            item.Element("pubDate")?.Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date
            : null;
        return new LauncherNews(WebUtility.HtmlDecode(title), excerpt, link, publishedAt);
    }

    private void SaveCache(LauncherNews news)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!);
            File.WriteAllText(_cachePath, JsonSerializer.Serialize(news));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Без кэша новость просто не будет показана без сети.
        }
    }

    private LauncherNews? LoadCache()
    {
        try
        {
            return File.Exists(_cachePath) ? JsonSerializer.Deserialize<LauncherNews>(File.ReadAllText(_cachePath)) : null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }
}
