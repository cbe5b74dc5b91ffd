/*
 * Selects which of the two ways the launcher uses to start the game.
 */
namespace CalreRix.KF.Launcher.Models;

public enum LauncherMode
{
    NoSteam,
    Steam
}
