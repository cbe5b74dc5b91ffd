/*
 * Feeds torrents built from given paths to TorrentContentValidator.Validate. Each test checks
 * whether the torrent is refused with InvalidDataException and which message is given.
 */
using CalreRix.KF.Launcher.Services;
using Xunit;

namespace CalreRix.KF.Launcher.Tests;

public class TorrentContentValidatorTests
{
    private static async Task Validate(params string[] paths)
    {
        var torrent = await TestSupport.LoadTorrent(TestSupport.BuildTorrent("KF", paths.Select(path => (path, new byte[] { 1, 2, 3 }))));
        // The game root is /games/KF/, and MyLauncher.exe is passed as an extra file name that the
        // torrent must not replace.
        TorrentContentValidator.Validate(torrent, "/games/KF/", "MyLauncher.exe");
    }

    /// <summary>
    /// These cases show that names compare case-insensitively, a backslash counts as a separator,
    /// and trailing dots and spaces are dropped. A torrent with no paths is also refused.
    /// </summary>
    [Theory]
    [InlineData("Недопустимый путь в torrent: ../x", "../x")]
    [InlineData("Недопустимый путь в torrent: /etc/x", "/etc/x")]
    [InlineData("Недопустимый путь в torrent: C:x", "C:x")]
    [InlineData("Torrent пытается заменить защищённый файл: launcher.p2p.json", "launcher.p2p.json")]
    [InlineData("Torrent пытается заменить защищённый файл: KF_LAUNCHER.EXE", "KF_LAUNCHER.EXE")]
    [InlineData("Torrent пытается заменить защищённый файл: MyLauncher.exe", "MyLauncher.exe")]
    [InlineData("Torrent содержит повторяющийся путь: A/b.txt", "a/B.txt", "A\\b.txt")]
    [InlineData("Torrent пытается заменить защищённый файл: KF_Launcher.exe", "KF_Launcher.exe. ")]
    [InlineData("Torrent содержит повторяющийся путь: readme.txt", "readme.txt", "readme.txt.")]
    [InlineData("Torrent не содержит файлов игры.")]
    public async Task UnsafeTorrentIsRefused(string message, params string[] paths)
    {
        Assert.Equal(message, (await Assert.ThrowsAsync<InvalidDataException>(() => Validate(paths))).Message);
    }

    [Fact]
    public async Task ProtectedNameInSubfolderPasses()
    {
        await Validate("System/KF_Launcher.exe", "System/launcher.p2p.json", "Maps/KF-Farm.rom");
    }
}
