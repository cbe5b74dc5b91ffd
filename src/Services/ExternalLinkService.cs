/*
 * Opens web links in the system's default handler, but only links that pass a check. A link passes
 * if it matches an entry in a fixed set exactly (ignoring case), or if it is an https address on
 * one fixed host whose path is a news path or a date-shaped article path. TryOpen runs
 * IsAllowedLink first. It reports a rejection or a launch failure through its out message and a
 * false return rather than by throwing.
 */
using System.Diagnostics;
using System.Globalization;

namespace CalreRix.KF.Launcher.Services;

public sealed class ExternalLinkService
{
    /// <summary>
    /// Compared without case, but otherwise exact: an added query string or a changed trailing
    /// slash no longer matches here and is left to the structured checks below.
    /// </summary>
    private static readonly HashSet<string> AllowedLinks = new(StringComparer.OrdinalIgnoreCase)
    {
        "https://calrerix.example/killing-floor/",
        "https://calrerix.example/killing-floor/category/news",
        "https://calrerix.example/shop/product-category/killing-floor",
        "https://forum.calrerix.example/",
        "https://t.me/calrerix_oficial",
        "https://vk.ru/brinelin"
    };

    public bool TryOpen(string url, out string error)
    {
        error = string.Empty;
        // The check runs before Process.Start, so a rejected string is never handed to the shell.
        if (!IsAllowedLink(url))
        {
            error = "Ссылка не входит в разрешённый список.";
            return false;
        }

        try
        {
            // UseShellExecute lets the operating system choose the registered handler for the URL;
            // without it, the string would be treated as an executable path.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
            return true;
        }
        catch (Exception ex)
        {
            error = "Не удалось открыть ссылку: " + ex.Message;
            return false;
        }
    }

    public static bool IsAllowedLink(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return false;
        if (AllowedLinks.Contains(url)) return true;
        // The candidate must be absolute, use https, sit on the one allowed host, use the default
        // port and carry no user info; for example, the same host with an explicit non-default
        // port is rejected.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || !string.Equals(uri.Host, "calrerix.example", StringComparison.OrdinalIgnoreCase)
            || !uri.IsDefaultPort
            || !string.IsNullOrEmpty(uri.UserInfo))
        {
            return false;
        }

        // Only the path is compared, so a query string or fragment after a news path does not
        // affect acceptance.
        if (uri.AbsolutePath.StartsWith("/killing-floor/news/", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Empty segments are dropped, so "/killing-floor/YYYY/MM/DD/slug/" yields five parts. The
        // date must also exist: month 13, or day 31 in a thirty-day month, fails TryParseExact.
        var parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 5
            && parts[0].Equals("killing-floor", StringComparison.OrdinalIgnoreCase)
            && parts[1].Length == 4
            && parts[2].Length == 2
            && parts[3].Length == 2
            && DateOnly.TryParseExact($"{parts[1]}-{parts[2]}-{parts[3]}", "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
    }
}
