/*
 * Runs the launch service against a temporary game folder. A small shell script stands in for the
 * executable in Steam mode, and an empty folder shows the report for a missing executable.
 */
using CalreRix.KF.Launcher.Models;
using CalreRix.KF.Launcher.Services;
using Xunit;

namespace CalreRix.KF.Launcher.Tests;

public class GameLaunchServiceTests
{
    [Fact]
    public void SteamModeStartsKillingFloorFromSystemFolder()
    {
        var paths = new GameRootPaths(TestSupport.NewFolder());
        Directory.CreateDirectory(paths.SteamSystemDirectory);
        // Stands in for the game: records the folder it was started in.
        File.WriteAllText(paths.SteamExecutablePath, "#!/bin/sh\npwd > started.txt\n");
        // Without the execute bit the script could not be started. This call works only on
        // Unix-like systems, so the test needs one.
        File.SetUnixFileMode(paths.SteamExecutablePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        var result = new GameLaunchService(paths).Launch(LauncherMode.Steam);

        Assert.True(result.Success, result.Message);
        Assert.Equal("KillingFloor.exe запущен через Steam-режим.", result.Message);
        // The script records its working folder, which proves the service starts it in the system
        // folder. The test waits up to 10 s for that.
        Assert.True(result.Process!.WaitForExit(10_000));
        // Trim drops the newline that pwd writes.
        Assert.Equal(paths.SteamSystemDirectory, File.ReadAllText(Path.Combine(paths.SteamSystemDirectory, "started.txt")).Trim());
    }

    [Fact]
    public void NoSteamModeReportsMissingExecutable()
    {
        var result = new GameLaunchService(new GameRootPaths(TestSupport.NewFolder())).Launch(LauncherMode.NoSteam);

        // Comparing a tuple checks all three results in one assertion.
        Assert.Equal((false, false, "Файл не найден: RUN_KF.exe"), (result.Success, result.Cancelled, result.Message));
    }
}
