/*
 * Checks RevIniService, which reads and rewrites the PlayerName= line of rev.ini in the game root.
 * Each test writes raw bytes into a fresh folder and compares the file byte for byte afterwards.
 * This holds the encoding, byte order mark, line endings and every other line to exactly what was
 * there. Refused input must leave the file as it was.
 */
using System.Text;
using CalreRix.KF.Launcher.Services;
using Xunit;

namespace CalreRix.KF.Launcher.Tests;

public class RevIniServiceTests
{
    /// <summary>
    /// Code page 1251 is available only after TestSupport.Initialize registers
    /// CodePagesEncodingProvider.
    /// </summary>
    private static readonly Encoding Cp1251 = Encoding.GetEncoding(1251);

    private static (RevIniService Service, string Path) GameWith(byte[] revIni)
    {
        var paths = new GameRootPaths(TestSupport.NewFolder());
        File.WriteAllBytes(paths.RevIniPath, revIni);
        return (new RevIniService(paths), paths.RevIniPath);
    }

    [Fact]
    public void ReadsThenAppliesNicknameKeepingEveryOtherByteAndMakingBackup()
    {
        // The input mixes CRLF and LF endings and has a similar Name= key plus a second PlayerName
        // line. Only the first PlayerName value may change.
        var original = Cp1251.GetBytes("[Engine]\r\nPlayerName=Игрок\r\nName=Сервер\nPlayerName=Второй\r\n");
        var (service, path) = GameWith(original);

        var read = service.ReadNickname();
        var applied = service.UpdateNickname("Боец");

        Assert.Equal((true, "Игрок"), (read.Success, read.Nickname));
        Assert.True(applied.Success, applied.Message);
        Assert.Equal(Cp1251.GetBytes("[Engine]\r\nPlayerName=Боец\r\nName=Сервер\nPlayerName=Второй\r\n"), File.ReadAllBytes(path));
        // The .bak file holds the bytes from before the update.
        Assert.Equal(original, File.ReadAllBytes(path + ".bak"));
    }

    [Theory]
    [InlineData("utf-8")]
    [InlineData("utf-16")]
    public void KeepsEncodingAndByteOrderMark(string encodingName)
    {
        var encoding = Encoding.GetEncoding(encodingName);
        // Preamble is the byte order mark, so the file starts with it and the rewrite must keep
        // it.
        var (service, path) = GameWith([.. encoding.Preamble, .. encoding.GetBytes("PlayerName=Old\r\nX=Ы")]);

        Assert.True(service.UpdateNickname("Новый").Success);

        Assert.Equal([.. encoding.Preamble, .. encoding.GetBytes("PlayerName=Новый\r\nX=Ы")], File.ReadAllBytes(path));
    }

    [Fact]
    public void CyrillicNicknameGoesIntoAsciiFileAsCodePage1251()
    {
        // The file is pure ASCII, and the expected result shows the new name written in code page
        // 1251.
        var (service, path) = GameWith(Encoding.ASCII.GetBytes("PlayerName=Player"));

        Assert.True(service.UpdateNickname("Игрок").Success);

        Assert.Equal(Cp1251.GetBytes("PlayerName=Игрок"), File.ReadAllBytes(path));
    }

    [Fact]
    public void CharacterTheEncodingCannotHoldIsRefused()
    {
        var original = Encoding.ASCII.GetBytes("PlayerName=Player");
        var (service, path) = GameWith(original);

        // These characters have no form in the code page the file is written in, so nothing may be
        // written.
        var result = service.UpdateNickname("玩家");

        Assert.Contains("нельзя сохранить в текущей кодировке", result.Message);
        Assert.Equal(original, File.ReadAllBytes(path));
    }

    [Fact]
    public void FileWithoutPlayerNameLineIsLeftUntouched()
    {
        // Neither line counts, because the key match is case-sensitive and must start at the
        // line's first character.
        var original = Encoding.ASCII.GetBytes("[Engine]\r\nplayerName=x\r\n PlayerName=y\r\n");
        var (service, path) = GameWith(original);

        Assert.Equal("В rev.ini не найдена строка PlayerName=.", service.ReadNickname().Message);
        Assert.Contains("Файл не изменён", service.UpdateNickname("Bob").Message);
        Assert.Equal(original, File.ReadAllBytes(path));
        // No backup is made when nothing is written.
        Assert.False(File.Exists(path + ".bak"));
    }

    [Theory]
    [InlineData(" ", "Введите никнейм.")]
    [InlineData("123456789012345678901234567890123", "Никнейм не должен превышать 32 символа.")]
    [InlineData("Bob\nPlayerName=Eve", "Никнейм не должен содержать управляющие символы или переносы строк.")]
    public void InvalidNicknameIsRefused(string nickname, string message)
    {
        var (service, path) = GameWith(Encoding.ASCII.GetBytes("PlayerName=Player"));

        var result = service.UpdateNickname(nickname);

        Assert.Equal((false, message), (result.Success, result.Message));
        // ReadAllText is enough here because the file is ASCII.
        Assert.Equal("PlayerName=Player", File.ReadAllText(path));
    }

    [Fact]
    public void MissingRevIniIsReported()
    {
        var service = new RevIniService(new GameRootPaths(TestSupport.NewFolder()));

        Assert.Equal("Файл rev.ini не найден в корневой папке игры.", service.ReadNickname().Message);
        Assert.False(service.UpdateNickname("Bob").Success);
    }
}
