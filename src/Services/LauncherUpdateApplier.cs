/*
 * Runs in a separate launcher process started with --apply-update and replaces the installed
 * launcher executable with the running downloaded copy. Apply reads the process id and target path
 * and checks that both files are named KF_Launcher.exe and are different paths. It then waits for
 * the old launcher to exit, swaps the file in through a .new copy and a .bak backup, and starts
 * the replaced launcher. If that start fails, the backup is restored; after a successful start,
 * the backup is deleted.
 */
using System.Diagnostics;
using System.IO;

namespace CalreRix.KF.Launcher.Services;

internal static class LauncherUpdateApplier
{
    private const string ApplyUpdateArgument = "--apply-update";

    public static bool IsApplyUpdateMode(IReadOnlyList<string> args)
    {
        // Only the first argument is checked, case-insensitively; ParseArguments reads the rest.
        return args.Count > 0 &&
               string.Equals(args[0], ApplyUpdateArgument, StringComparison.OrdinalIgnoreCase);
    }

    public static void Apply(IReadOnlyList<string> args)
    {
        var options = ParseArguments(args);
        // The running executable is the downloaded copy, so it is the source of the replacement.
        var sourcePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(sourcePath))
        {
            throw new InvalidOperationException("Не удалось определить путь к загруженному лаунчеру.");
        }

        sourcePath = Path.GetFullPath(sourcePath);
        ValidatePaths(sourcePath, options.TargetPath);
        WaitForLauncher(options.ProcessId);
        ReplaceLauncher(sourcePath, options.TargetPath);

        try
        {
            var process = Process.Start(new ProcessStartInfo
            {
                FileName = options.TargetPath,
                WorkingDirectory = Path.GetDirectoryName(options.TargetPath),
                UseShellExecute = true
            });
            if (process is null)
            {
                throw new InvalidOperationException("Не удалось запустить обновлённый лаунчер.");
            }
        }
        catch
        {
            RestoreBackup(sourcePath, options.TargetPath);
            throw;
        }

        // Runs only after the new launcher started; File.Delete does not throw when the backup is
        // absent.
        File.Delete(options.TargetPath + ".bak");
    }

    private static ApplyUpdateOptions ParseArguments(IReadOnlyList<string> args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Starts at index 1 to skip --apply-update and reads name/value pairs, e.g. --pid 1234
        // --target C:\Game\KF_Launcher.exe; a trailing name without a value, or a value where a
        // name is expected, aborts.
        for (var index = 1; index < args.Count; index += 2)
        {
            if (index + 1 >= args.Count || !args[index].StartsWith("--", StringComparison.Ordinal))
            {
                throw new InvalidDataException("Некорректные параметры применения обновления.");
            }

            if (!values.TryAdd(args[index], args[index + 1]))
            {
                throw new InvalidDataException($"Параметр {args[index]} указан несколько раз.");
            }
        }

        // Both --pid and --target are required and the id must be a positive integer; any other
        // names are accepted and ignored.
        if (!values.TryGetValue("--pid", out var processIdText) ||
            !int.TryParse(processIdText, out var processId) ||
            processId <= 0 ||
            !values.TryGetValue("--target", out var targetPath))
        {
            throw new InvalidDataException("Не переданы обязательные параметры применения обновления.");
        }

        return new ApplyUpdateOptions(processId, Path.GetFullPath(targetPath));
    }

    private static void ValidatePaths(string sourcePath, string targetPath)
    {
        if (!File.Exists(sourcePath) ||
            !string.Equals(Path.GetFileName(sourcePath), "KF_Launcher.exe", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetFileName(targetPath), "KF_Launcher.exe", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(sourcePath, targetPath, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Пути обновления не прошли проверку безопасности.");
        }
    }

    private static void WaitForLauncher(int processId)
    {
        try
        {
            // GetProcessById throws ArgumentException when no process has this id, which is
            // treated as already exited; a process still running after 30 seconds aborts the
            // update before any file is touched.
            using var process = Process.GetProcessById(processId);
            if (!process.WaitForExit(30_000))
            {
                throw new TimeoutException("Лаунчер не завершился за 30 секунд.");
            }
        }
        catch (ArgumentException)
        {
            // Процесс уже завершился до запуска подготовленного обновления.
        }
    }

    private static void ReplaceLauncher(string sourcePath, string targetPath)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)
            ?? throw new InvalidDataException("Не удалось определить папку лаунчера."));

        // The new copy is written next to the target first, so the swap happens inside the
        // target's folder.
        var newPath = targetPath + ".new";
        var backupPath = targetPath + ".bak";
        File.Copy(sourcePath, newPath, overwrite: true);

        try
        {
            if (File.Exists(targetPath))
            {
                // An old .bak is removed first so File.Replace can write a fresh backup of the
                // current launcher.
                TryDelete(backupPath);
                File.Replace(newPath, targetPath, backupPath, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(newPath, targetPath);
            }
        }
        catch
        {
            TryDelete(newPath);
            // If the swap failed after the target was moved away, the backup is put back in its
            // place before rethrowing.
            if (!File.Exists(targetPath) && File.Exists(backupPath))
            {
                File.Move(backupPath, targetPath);
            }
            throw;
        }
    }

    private static void RestoreBackup(string sourcePath, string targetPath)
    {
        var backupPath = targetPath + ".bak";
        TryDelete(targetPath);

        // After the replaced launcher is removed, the backup is moved back if it exists; otherwise
        // the downloaded copy is copied to the target.
        if (File.Exists(backupPath))
        {
            File.Move(backupPath, targetPath);
            return;
        }

        File.Copy(sourcePath, targetPath);
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // Временный файл будет пересоздан при следующей попытке обновления.
        }
    }

    private sealed record ApplyUpdateOptions(int ProcessId, string TargetPath);
}
