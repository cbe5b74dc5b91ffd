/*
 * Checks a parsed torrent's file list against the game root. Validate throws InvalidDataException
 * when the torrent has no files or no size, when two entries normalize to the same path, when a
 * top-level entry names a protected launcher file, or when a path resolves outside the root.
 * NormalizeRelativePath supplies the cleaned relative path that each check uses.
 */
using System.IO;
using MonoTorrent;

namespace CalreRix.KF.Launcher.Services;

public static class TorrentContentValidator
{
    /// <summary>
    /// Names are compared case-insensitively and only against entries at the top level of the root.
    /// </summary>
    private static readonly HashSet<string> AlwaysProtectedFiles = new(StringComparer.OrdinalIgnoreCase)
    {
        "launcher.p2p.json",
        "KF_Launcher.exe",
        "CalreRix_KF_Launcher.exe"
    };

    public static void Validate(Torrent torrent, string gameRoot, string? launcherFileName = null)
    {
        ArgumentNullException.ThrowIfNull(torrent);
        if (torrent.Files.Count == 0 || torrent.Size <= 0)
            throw new InvalidDataException("Torrent не содержит файлов игры.");

        var root = Path.GetFullPath(Path.TrimEndingDirectorySeparator(gameRoot));
        // The trailing separator stops a sibling folder such as "Game2" from passing the prefix
        // test for the root "Game".
        var rootPrefix = root + Path.DirectorySeparatorChar;
        // A copy, so adding the caller's launcher name affects only this call and not the shared
        // set.
        var protectedFiles = new HashSet<string>(AlwaysProtectedFiles, StringComparer.OrdinalIgnoreCase);
        if (!string.IsNullOrWhiteSpace(launcherFileName))
            protectedFiles.Add(launcherFileName);

        // Duplicates are detected after normalization and ignoring case, so "a/b.txt" and
        // "A\b.txt." collide.
        var normalizedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in torrent.Files)
        {
            var relative = NormalizeRelativePath(file.Path);
            if (!normalizedPaths.Add(relative))
                throw new InvalidDataException("Torrent содержит повторяющийся путь: " + relative);
            // An entry with no separator sits directly in the root, the only place where the
            // protected names apply.
            if (!relative.Contains(Path.DirectorySeparatorChar) && protectedFiles.Contains(relative))
                throw new InvalidDataException("Torrent пытается заменить защищённый файл: " + relative);
            // The combined path is resolved fully, and the resolved result must still start with
            // the root prefix.
            if (!Path.GetFullPath(Path.Combine(root, relative)).StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Недопустимый путь в torrent: " + file.Path);
        }
    }

    internal static string NormalizeRelativePath(string path)
    {
        // Rejects empty, rooted and separator-leading paths, as well as any path with a colon,
        // which covers drive letters and stream names.
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.StartsWith('/') || path.StartsWith('\\') || path.IndexOf(':') >= 0)
            throw new InvalidDataException("Недопустимый путь в torrent: " + path);
        var parts = path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar)
            .Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        // RemoveEmptyEntries drops segments left by doubled separators; "." and ".." segments, and
        // any segment with a wildcard or reserved character, are rejected.
        if (parts.Length == 0 || parts.Any(static part => part is "." or ".." || part.IndexOfAny(['<', '>', '"', '|', '?', '*']) >= 0))
            throw new InvalidDataException("Недопустимый путь в torrent: " + path);
        // Windows drops trailing dots and spaces from each name when it creates the file, so they
        // are dropped here too before the names are compared.
        return Path.Combine(parts.Select(static part => part.TrimEnd('.', ' ')).ToArray());
    }
}
