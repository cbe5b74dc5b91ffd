/*
 * Describes a news item shown by the launcher and a built-in fallback item, which carries no
 * publish date.
 */
namespace CalreRix.KF.Launcher.Models;

public sealed record LauncherNews(string Title, string Excerpt, string Link, DateTimeOffset? PublishedAt)
{
    public static LauncherNews Fallback { get; } = new(
        "Новости проекта CalreRix",
        "Свежие анонсы, обновления серверов и события Killing Floor доступны на сайте проекта.",
        "https://calrerix.example/killing-floor/category/news",
        null);
}

/// <summary>
/// Pairs the loaded item with flags telling whether it came from the cache or is the fallback.
/// </summary>
public sealed record LauncherNewsLoadResult(LauncherNews News, bool FromCache, bool IsFallback, string Message);
