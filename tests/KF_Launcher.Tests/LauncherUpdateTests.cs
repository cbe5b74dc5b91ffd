/*
 * Covers the launcher's self-update chain: parsing the text manifest, downloading through a local
 * file server with size and SHA-256 checks, and argument handling of the apply step. Each download
 * case uses its own version, 9.1.1, 9.2.0 or 9.2.1, because the file lands in a folder named after
 * that version. Separate folders keep the cases from seeing one another's files.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using CalreRix.KF.Launcher.Models;
using CalreRix.KF.Launcher.Services;
using Xunit;

namespace CalreRix.KF.Launcher.Tests;

public class LauncherUpdateTests
{
    private const string Sha = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
    private const string NotHexSha = "x123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";

    [Fact]
    public void ManifestIsParsedSkippingCommentsAndBlankLines()
    {
        // The manifest exercises the parser's tolerance: a comment line, a blank line, CRLF and LF
        // endings, spaces around '=', leading spaces, and a "v" before the version.
        var update = LauncherUpdateManifest.Parse(
            $"# launcher\r\n\r\nversion = v1.4.0\nurl=https://calrerix.ru/KFLauncher/KF_Launcher.exe\nsha256={Sha}\n  size=1024\nreleaseNotesUrl=https://forum.calrerix.example/1.4");

        Assert.Equal(new LauncherUpdateInfo(new Version(1, 4, 0), new Uri("https://calrerix.ru/KFLauncher/KF_Launcher.exe"),
            Sha.ToUpperInvariant(), 1024, new Uri("https://forum.calrerix.example/1.4")), update);
    }

    [Fact]
    public void TwoPartVersionGetsZeroBuild()
    {
        var update = LauncherUpdateManifest.Parse($"version=1.4\nurl=https://calrerix.ru/KF_Launcher.exe\nsha256={Sha}");

        Assert.Equal("1.4.0", update.Version.ToString(3));
    }

    /// <summary>
    /// The rows give, in order: a duplicated key, a missing or non-numeric version, plain HTTP, a
    /// subdomain of the allowed host, a hash one character too long, a hash with a non-hex
    /// character, size 0, a signed size, and a release-notes link over HTTP. Only a fragment of
    /// each message is matched.
    /// </summary>
    [Theory]
    [InlineData("version=1.4.0\nversion=1.5.0", "указан несколько раз")]
    [InlineData("url=https://calrerix.ru/a.exe", "корректная версия")]
    [InlineData("version=next", "корректная версия")]
    [InlineData("version=1.4.0\nurl=http://calrerix.ru/a.exe", "HTTPS и домен")]
    [InlineData("version=1.4.0\nurl=https://cdn.calrerix.ru/a.exe", "HTTPS и домен")]
    [InlineData("version=1.4.0\nurl=https://calrerix.ru/a.exe\nsha256=" + Sha + "0", "SHA-256")]
    [InlineData("version=1.4.0\nurl=https://calrerix.ru/a.exe\nsha256=" + NotHexSha, "SHA-256")]
    [InlineData("version=1.4.0\nurl=https://calrerix.ru/a.exe\nsha256=" + Sha + "\nsize=0", "Размер")]
    [InlineData("version=1.4.0\nurl=https://calrerix.ru/a.exe\nsha256=" + Sha + "\nsize=+10", "Размер")]
    [InlineData("version=1.4.0\nurl=https://calrerix.ru/a.exe\nsha256=" + Sha + "\nreleaseNotesUrl=http://calrerix.ru/n", "описание выпуска")]
    public void BadManifestIsRefused(string manifest, string message)
    {
        Assert.Contains(message, Assert.Throws<InvalidDataException>(() => LauncherUpdateManifest.Parse(manifest)).Message);
    }

    [Fact]
    public async Task DownloadsVerifiedLauncher()
    {
        var content = RandomNumberGenerator.GetBytes(200_000);
        var (update, server) = Serve(content, new Version(9, 1, 1), Convert.ToHexString(SHA256.HashData(content)), content.Length);
        using var _ = server;
        using var service = new LauncherUpdateService();
        var reported = new List<double>();

        // SynchronousProgress is used because Progress<T> delivers reports asynchronously, so the
        // final 100 might not yet be recorded when the assertion runs.
        var path = await service.DownloadAsync(update, new SynchronousProgress(reported.Add));

        Assert.Equal(TestSupport.LauncherData("updates", "9.1.1", "KF_Launcher.exe"), path);
        Assert.Equal(content, File.ReadAllBytes(path));
        Assert.Equal(100, reported[^1]);
    }

    [Theory]
    [InlineData(false, "Контрольная сумма обновления не совпадает.")]
    [InlineData(true, "Размер файла обновления не совпадает с манифестом.")]
    public async Task MismatchedDownloadIsRefusedAndRemoved(bool wrongSize, string message)
    {
        var content = RandomNumberGenerator.GetBytes(5000);
        // With wrongSize false, the hash covers the content plus one extra zero byte while the
        // size is right, so only the checksum fails. With wrongSize true, the hash is right and
        // the declared size is 5001 against 5000 served bytes.
        var sha = Convert.ToHexString(SHA256.HashData(wrongSize ? content : [.. content, 0]));
        var (update, server) = Serve(content, new Version(9, 2, wrongSize ? 1 : 0), sha, content.Length + (wrongSize ? 1 : 0));
        using var _ = server;
        using var service = new LauncherUpdateService();

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => service.DownloadAsync(update));

        Assert.Equal(message, error.Message);
        // A refused download must leave its version folder empty.
        Assert.Empty(Directory.GetFiles(TestSupport.LauncherData("updates", update.Version.ToString(3))));
    }

    [Fact]
    public void ApplierRecognisesItsModeOnlyFromFirstArgument()
    {
        // The mode flag matches without regard to case, but only as the first argument.
        Assert.True(LauncherUpdateApplier.IsApplyUpdateMode(["--APPLY-UPDATE", "--pid", "1"]));
        Assert.False(LauncherUpdateApplier.IsApplyUpdateMode(["--pid", "1", "--apply-update"]));
        Assert.False(LauncherUpdateApplier.IsApplyUpdateMode([]));
    }

    [Theory]
    [InlineData("Некорректные параметры применения обновления.", "--pid", "5", "--target")]
    [InlineData("Параметр --pid указан несколько раз.", "--pid", "5", "--pid", "6", "--target", "KF_Launcher.exe")]
    [InlineData("Не переданы обязательные параметры применения обновления.", "--target", "KF_Launcher.exe")]
    [InlineData("Не переданы обязательные параметры применения обновления.", "--pid", "0", "--target", "KF_Launcher.exe")]
    public void ApplierRefusesBadArguments(string message, params string[] args)
    {
        Assert.Equal(message, Assert.Throws<InvalidDataException>(() => LauncherUpdateApplier.Apply(["--apply-update", .. args])).Message);
    }

    [Fact]
    public void ApplierRefusesProcessNotNamedKfLauncherBeforeCopying()
    {
        var folder = TestSupport.NewFolder();
        var target = Path.Combine(folder, "KF_Launcher.exe");
        File.WriteAllText(target, "installed");
        var watch = Stopwatch.StartNew();

        var error = Assert.Throws<InvalidDataException>(() => LauncherUpdateApplier.Apply(
            ["--apply-update", "--pid", Environment.ProcessId.ToString(), "--target", target]));

        // Waiting for this (running) process would have taken 30 s.
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
        Assert.Equal("Пути обновления не прошли проверку безопасности.", error.Message);
        // Only the original file is left, with its content unchanged.
        Assert.Equal([target], Directory.GetFiles(folder));
        Assert.Equal("installed", File.ReadAllText(target));
    }

    /// <summary>
    /// Returns the server as well as the update so that the caller disposes it when the test ends.
    /// </summary>
    private static (LauncherUpdateInfo, FileServer) Serve(byte[] content, Version version, string sha, long size)
    {
        var server = new FileServer();
        server.Files["/KF_Launcher.exe"] = content;
        return (new LauncherUpdateInfo(version, new Uri(server.Url + "KF_Launcher.exe"), sha, size, null), server);
    }

    private sealed class SynchronousProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
