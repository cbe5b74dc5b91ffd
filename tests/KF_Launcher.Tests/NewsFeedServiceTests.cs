/*
 * Checks NewsFeedService from the outside. LoadLatestAsync falls back to a cached news.json, and
 * then to LauncherNews.Fallback, when the site can't be reached. The static Parse turns an RSS
 * document into one LauncherNews or throws InvalidDataException.
 */
using System.Text.Json;
using CalreRix.KF.Launcher.Models;
using CalreRix.KF.Launcher.Services;
using Xunit;

namespace CalreRix.KF.Launcher.Tests;

public class NewsFeedServiceTests
{
    [Fact]
    public async Task UnreachableSiteShowsCachedPostThenFallback()
    {
        // calrerix.example never resolves here.
        var cache = TestSupport.LauncherData("news.json");
        // The cache file goes in the temp data folder that TestSupport sets up, so the user's real
        // cache is never touched.
        var cached = new LauncherNews("Патч 1.2", "Новые карты.", "https://calrerix.example/killing-floor/news/patch", DateTimeOffset.Parse("2026-12-01T10:00:00+03:00"));
        Directory.CreateDirectory(Path.GetDirectoryName(cache)!);
        File.WriteAllText(cache, JsonSerializer.Serialize(cached));

        var fromCache = await new NewsFeedService().LoadLatestAsync();
        // Deleting the cache between the two loads is what turns the second result from cached
        // into fallback.
        File.Delete(cache);
        var fallback = await new NewsFeedService().LoadLatestAsync();

        // The tuple checks News, FromCache and IsFallback in one assertion. The cached record must
        // come back equal after its JSON round trip.
        Assert.Equal((cached, true, false), (fromCache.News, fromCache.FromCache, fromCache.IsFallback));
        Assert.Equal((LauncherNews.Fallback, false, true), (fallback.News, fallback.FromCache, fallback.IsFallback));
        Assert.NotEmpty(fallback.Message);
    }

    [Fact]
    public void ParseTakesNewestItemAsPlainText()
    {
        // Only the first item counts. The second item has no date or description and must be
        // ignored.
        const string feed = """
            <?xml version="1.0" encoding="UTF-8"?>
            <rss version="2.0"><channel><title>News</title>
              <item><title>Обновление &amp; ивент</title><link>https://calrerix.example/killing-floor/2026/12/10/event/</link>
                <pubDate>Thu, 10 Dec 2026 18:30:00 +0000</pubDate>
                <description><![CDATA[<p>Новый <b>ивент</b>&nbsp;&laquo;Зима&raquo;</p><p>Подробнее&#8230;</p>]]></description></item>
              <item><title>Старое</title><link>https://calrerix.example/old</link></item>
            </channel></rss>
            """;

        var news = NewsFeedService.Parse(feed);

        Assert.Equal("Обновление & ивент", news.Title);
        Assert.Equal("https://calrerix.example/killing-floor/2026/12/10/event/", news.Link);
        // In the expected excerpt, tags are dropped and entities such as &nbsp;, &laquo; and
        // &#8230; are decoded. The two paragraphs are joined by one space.
        Assert.Equal("Новый ивент «Зима» Подробнее…", news.Excerpt);
        Assert.Equal(new DateTimeOffset(2026, 12, 10, 18, 30, 0, TimeSpan.Zero), news.PublishedAt);
    }

    [Fact]
    public void FeedWithoutItemIsBad()
    {
        // A channel with no item has no newest post to return.
        Assert.Throws<InvalidDataException>(() => NewsFeedService.Parse("<rss><channel><title>x</title></channel></rss>"));
    }
}
