/*
 * Starts the game in one of two modes and reports the outcome as a LaunchResult instead of
 * throwing. Launch takes the executable and working directory from the shared GameRootPaths. It
 * refuses to start when the file is missing or a matching process is already running, and
 * otherwise starts the process through the shell, elevated in NoSteam mode. A cancelled elevation
 * prompt sets Cancelled, and any other start failure becomes a plain failure message.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using CalreRix.KF.Launcher.Models;

namespace CalreRix.KF.Launcher.Services;

/// <summary>
/// Success and Cancelled are both false for ordinary failures; Process is set only on a successful
/// start.
/// </summary>
public sealed record LaunchResult(bool Success, bool Cancelled, string Message, Process? Process = null);

public sealed class GameLaunchService
{
    /// <summary>
    /// Native error code that is reported as a user cancellation rather than a failure when
    /// Win32Exception carries it.
    /// </summary>
    private const int ErrorCancelled = 1223;
    private readonly GameRootPaths _paths;

    public GameLaunchService(GameRootPaths paths)
    {
        _paths = paths;
    }

    public LaunchResult Launch(LauncherMode mode)
    {
        var noSteam = mode == LauncherMode.NoSteam;
        var executablePath = noSteam ? _paths.NoSteamExecutablePath : _paths.SteamExecutablePath;
        // NoSteam mode runs from the game root, Steam mode from the System folder that holds
        // KillingFloor.exe.
        var workingDirectory = noSteam ? _paths.GameRoot : _paths.SteamSystemDirectory;
        var processName = Path.GetFileNameWithoutExtension(executablePath);

        if (!File.Exists(executablePath))
        {
            // A path relative to the game root keeps the message short, e.g.
            // System\KillingFloor.exe.
            var relativePath = Path.GetRelativePath(_paths.GameRoot, executablePath);
            return new LaunchResult(false, false, $"Файл не найден: {relativePath}");
        }

        try
        {
            // KillingFloor is checked in both modes, so a running KillingFloor process blocks a
            // NoSteam launch as well.
            if (Process.GetProcessesByName(processName).Length > 0 ||
                Process.GetProcessesByName("KillingFloor").Length > 0)
            {
                return new LaunchResult(false, false, "Игра уже запущена.");
            }

            // UseShellExecute is required for the runas verb to request elevation; an empty verb
            // starts the file normally.
            var process = Process.Start(new ProcessStartInfo
            {
                FileName = executablePath,
                WorkingDirectory = workingDirectory,
                UseShellExecute = true,
                Verb = noSteam ? "runas" : string.Empty
            });

            if (process is null)
            {
                return new LaunchResult(false, false, "Windows не вернула процесс игры.");
            }

            return new LaunchResult(
                true,
                false,
                noSteam ? "RUN_KF.exe запущен с правами администратора." : "KillingFloor.exe запущен через Steam-режим.",
                process);
        }
        catch (Win32Exception exception) when (exception.NativeErrorCode == ErrorCancelled)
        {
            return new LaunchResult(false, true, "Запуск отменён пользователем в окне UAC.");
        }
        catch (Exception exception)
        {
            return new LaunchResult(false, false, $"Не удалось запустить игру: {exception.Message}");
        }
    }
}
