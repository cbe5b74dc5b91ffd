/*
 * Parses the text update manifest into a LauncherUpdateInfo and throws InvalidDataException on any
 * format or value problem. Lines are key=value pairs with unique, case-insensitive keys; blank
 * lines and lines starting with # are skipped. version, url and sha256 are required, and size and
 * releaseNotesUrl are optional.
 */
using System.Globalization;
using System.IO;
using CalreRix.KF.Launcher.Models;

namespace CalreRix.KF.Launcher.Services;

internal static class LauncherUpdateManifest
{
    private const string AllowedHost = "calrerix.ru";

    public static LauncherUpdateInfo Parse(string content)
    {
        if (string.IsNullOrWhiteSpace(content))
        {
            throw new InvalidDataException("Файл версии пуст.");
        }

        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Splitting on both CR and LF handles Windows and Unix line endings, and
        // RemoveEmptyEntries drops the empty pieces this produces.
        foreach (var line in content.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var trimmed = line.Trim();
            if (trimmed.Length == 0 || trimmed[0] == '#')
            {
                continue;
            }

            var separatorIndex = trimmed.IndexOf('=');
            // Rejects lines with no '=', an empty key such as '=1.0', or nothing after '=' such as
            // 'version='.
            if (separatorIndex <= 0 || separatorIndex == trimmed.Length - 1)
            {
                throw new InvalidDataException("Ожидалась строка в формате параметр=значение.");
            }

            var key = trimmed[..separatorIndex].Trim();
            var value = trimmed[(separatorIndex + 1)..].Trim();
            if (!values.TryAdd(key, value))
            {
                throw new InvalidDataException($"Параметр {key} указан несколько раз.");
            }
        }

        // Leading v characters are stripped, so 'v1.4.2' parses as 1.4.2; Version.TryParse needs
        // at least two parts.
        if (!values.TryGetValue("version", out var versionText) ||
            !Version.TryParse(versionText.TrimStart('v', 'V'), out var version) ||
            version.Major < 0 ||
            version.Minor < 0)
        {
            throw new InvalidDataException("Не указана корректная версия лаунчера.");
        }

        // The version is shown and stored with three parts (ToString(3)), so "1.4" becomes 1.4.0.
        if (version.Build < 0)
        {
            version = new Version(version.Major, version.Minor, 0);
        }

        // The download URL must be HTTPS on exactly calrerix.ru; subdomains and other hosts are
        // rejected.
        if (!values.TryGetValue("url", out var urlText) ||
            !Uri.TryCreate(urlText, UriKind.Absolute, out var downloadUri) ||
            downloadUri.Scheme != Uri.UriSchemeHttps ||
            !string.Equals(downloadUri.Host, AllowedHost, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("URL обновления должен использовать HTTPS и домен calrerix.ru.");
        }

        // Exactly 64 hexadecimal characters in either case are accepted, and the value is stored
        // upper-cased at the end.
        if (!values.TryGetValue("sha256", out var sha256) ||
            sha256.Length != 64 ||
            sha256.Any(character => !Uri.IsHexDigit(character)))
        {
            throw new InvalidDataException("Не указана корректная контрольная сумма SHA-256.");
        }

        long? size = null;
        if (values.TryGetValue("size", out var sizeText))
        {
            // NumberStyles.None allows digits only, so signs, spaces and group separators fail;
            // zero is rejected as well.
            if (!long.TryParse(sizeText, NumberStyles.None, CultureInfo.InvariantCulture, out var parsedSize) ||
                parsedSize <= 0)
            {
                throw new InvalidDataException("Размер файла обновления указан неверно.");
            }
            size = parsedSize;
        }

        Uri? releaseNotesUri = null;
        if (values.TryGetValue("releaseNotesUrl", out var releaseNotesText))
        {
            // Unlike the download URL, the release notes link may point to any host, but it must
            // still use HTTPS.
            if (!Uri.TryCreate(releaseNotesText, UriKind.Absolute, out releaseNotesUri) ||
                releaseNotesUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidDataException("Ссылка на описание выпуска должна использовать HTTPS.");
            }
        }

        return new LauncherUpdateInfo(version, downloadUri, sha256.ToUpperInvariant(), size, releaseNotesUri);
    }
}
