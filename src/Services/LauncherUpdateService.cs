/*
 * Checks a fixed HTTPS manifest for a newer launcher version, downloads the build it names and
 * hands the file swap over to the downloaded executable. CheckAsync fetches and parses the
 * manifest and compares its version with the entry assembly's. DownloadAsync saves the file to a
 * per-version folder under local application data after size and SHA-256 checks. StartApplyUpdate
 * then starts that file elevated with --apply-update, the current process id and the current
 * executable path, which LauncherUpdateApplier reads. One HttpClient serves every request and is
 * released by Dispose.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using CalreRix.KF.Launcher.Models;

namespace CalreRix.KF.Launcher.Services;

public sealed class LauncherUpdateService : IDisposable
{
    public const string ManifestUrl = "https://calrerix.ru/KFLauncher/version.txt";

    /// <summary>
    /// Limits are 64 KiB for the manifest and 256 MiB for the downloaded launcher.
    /// </summary>
    private const long MaximumManifestBytes = 64 * 1024;
    private const long MaximumUpdateBytes = 256L * 1024 * 1024;

    private readonly HttpClient _httpClient;
    private readonly Version _currentVersion;

    public LauncherUpdateService()
    {
        // With no entry assembly the version is 0.0.0, so any published manifest version counts as
        // newer.
        _currentVersion = Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0);
        _httpClient = new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.All
        })
        {
            Timeout = TimeSpan.FromSeconds(45)
        };
        // ToString(3) requires at least three version components; an assembly version has four and
        // the fallback three.
        _httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("CalreRix-KF-Launcher/" + _currentVersion.ToString(3));
    }

    public async Task<LauncherUpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // ResponseHeadersRead lets Content-Length be checked before the body is read; when the
            // header is missing, only the read content is checked.
            using var response = await _httpClient
                .GetAsync(ManifestUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            if (response.Content.Headers.ContentLength is > MaximumManifestBytes)
            {
                throw new InvalidDataException("Файл версии слишком большой.");
            }

            var content = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // content.Length counts characters of the decoded text, and it is compared against the
            // same limit.
            if (content.Length > MaximumManifestBytes)
            {
                throw new InvalidDataException("Файл версии слишком большой.");
            }

            var update = LauncherUpdateManifest.Parse(content);
            return update.Version > _currentVersion
                ? new LauncherUpdateCheckResult(update, $"Доступна версия {update.Version.ToString(3)}", false)
                : new LauncherUpdateCheckResult(null, $"Версия {_currentVersion.ToString(3)} актуальна", false);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or InvalidDataException)
        {
            return new LauncherUpdateCheckResult(null, $"Проверка версии недоступна: {exception.Message}", true);
        }
    }

    public async Task<string> DownloadAsync(
        LauncherUpdateInfo update,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(update);

        var updateDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "CalreRix",
            "KillingFloorLauncher",
            "updates",
            update.Version.ToString(3));
        Directory.CreateDirectory(updateDirectory);

        var launcherPath = Path.Combine(updateDirectory, "KF_Launcher.exe");
        await DownloadVerifiedFileAsync(
            update.DownloadUri,
            launcherPath,
            update.Sha256,
            update.Size,
            value => progress?.Report(value),
            cancellationToken).ConfigureAwait(false);
        // Reports 100 even when no size was known and nothing was reported during the download.
        progress?.Report(100);
        return launcherPath;
    }

    public void StartApplyUpdate(string downloadedLauncherPath)
    {
        // A launcher whose executable has any other file name cannot self-update.
        var currentPath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(currentPath) ||
            !string.Equals(Path.GetFileName(currentPath), "KF_Launcher.exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Самообновление доступно только в опубликованной EXE-версии лаунчера.");
        }
        if (!File.Exists(downloadedLauncherPath))
        {
            throw new FileNotFoundException("Не найден загруженный лаунчер.", downloadedLauncherPath);
        }

        // runas requests elevation for the applier, which overwrites the installed launcher. This
        // process must exit within 30 seconds afterwards, because the applier waits only that long
        // for its id.
        var process = Process.Start(new ProcessStartInfo
        {
            FileName = downloadedLauncherPath,
            UseShellExecute = true,
            Verb = "runas",
            ArgumentList =
            {
                "--apply-update",
                "--pid",
                Environment.ProcessId.ToString(),
                "--target",
                Path.GetFullPath(currentPath)
            }
        });
        if (process is null)
        {
            throw new InvalidOperationException("Не удалось запустить модуль обновления.");
        }
    }

    public void Dispose()
    {
        _httpClient.Dispose();
    }

    private async Task DownloadVerifiedFileAsync(
        Uri downloadUri,
        string finalPath,
        string expectedSha256,
        long? expectedSize,
        Action<double> reportProgress,
        CancellationToken cancellationToken)
    {
        // The download goes into a .download file next to the final path and is moved into place
        // only after every check passes, so an unverified file never carries the final name.
        var temporaryPath = finalPath + ".download";
        TryDelete(temporaryPath);

        try
        {
            using var response = await _httpClient
                .GetAsync(downloadUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();

            var contentLength = response.Content.Headers.ContentLength;
            // Rejects a declared length above 256 MiB, or one that differs from the manifest size
            // when both are known.
            if (contentLength is > MaximumUpdateBytes ||
                expectedSize is { } manifestSize && contentLength is { } headerSize && headerSize != manifestSize)
            {
                throw new InvalidDataException("Размер файла обновления не совпадает с манифестом.");
            }

            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // CreateNew fails if the temporary file still exists, e.g. when the earlier TryDelete
            // could not remove it.
            await using (var destination = new FileStream(
                temporaryPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 81920,
                FileOptions.Asynchronous | FileOptions.SequentialScan))
            {
                var buffer = new byte[81920];
                long total = 0;
                while (true)
                {
                    var read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false);
                    if (read == 0) break;
                    total += read;
                    if (total > MaximumUpdateBytes)
                    {
                        throw new InvalidDataException("Файл обновления превышает допустимый размер.");
                    }
                    await destination.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                    // Progress uses the manifest size and falls back to Content-Length; e.g. 40
                    // MiB of 80 MiB reports 50. With neither, nothing is reported until the final
                    // 100.
                    if ((expectedSize ?? contentLength) is { } length && length > 0)
                    {
                        reportProgress(Math.Min(100, total * 100.0 / length));
                    }
                }
                if (expectedSize is { } expected && total != expected)
                {
                    throw new InvalidDataException("Загружен файл неверного размера.");
                }
            }

            // The hash is computed from the file on disk after the write stream is closed, so it
            // covers exactly the bytes that will be moved into place.
            await using (var verification = File.OpenRead(temporaryPath))
            {
                var computedSha256 = Convert.ToHexString(
                    await SHA256.HashDataAsync(verification, cancellationToken).ConfigureAwait(false));
                if (!string.Equals(computedSha256, expectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Контрольная сумма обновления не совпадает.");
                }
            }

            // overwrite replaces a file left over from an earlier download of the same version.
            File.Move(temporaryPath, finalPath, overwrite: true);
        }
        catch
        {
            // Any failure, including cancellation, removes the temporary file before rethrowing.
            TryDelete(temporaryPath);
            throw;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // Временный файл не мешает следующей попытке загрузки; старая версия лаунчера остаётся запускаемой.
        }
    }
}
