/*
 * Derives the game's fixed file and folder paths from one root, which defaults to the application
 * base directory and is stored as a full path without a trailing separator.
 */
using System.IO;

namespace CalreRix.KF.Launcher.Services;

public sealed class GameRootPaths
{
    public GameRootPaths(string? gameRoot = null)
    {
        GameRoot = Path.GetFullPath(Path.TrimEndingDirectorySeparator(gameRoot ?? AppContext.BaseDirectory));
    }

    public string GameRoot { get; }

    public string RevIniPath => Path.Combine(GameRoot, "rev.ini");

    public string NoSteamExecutablePath => Path.Combine(GameRoot, "RUN_KF.exe");

    public string SteamSystemDirectory => Path.Combine(GameRoot, "System");

    public string SteamExecutablePath => Path.Combine(SteamSystemDirectory, "KillingFloor.exe");
}
