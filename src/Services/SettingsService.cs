/*
 * Remembers the last chosen LauncherMode as a string under a key of the current user's registry
 * hive. Loading falls back to NoSteam when the key or value is missing, cannot be parsed or the
 * read throws; saving ignores every failure.
 */
using Microsoft.Win32;
using CalreRix.KF.Launcher.Models;

namespace CalreRix.KF.Launcher.Services;

public sealed class SettingsService
{
    private const string RegistryPath = @"Software\CalreRix\KillingFloorLauncher";
    private const string ModeValue = "LastMode";

    public LauncherMode LoadMode()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(RegistryPath, writable: false);
            // The stored name is matched case-insensitively.
            return Enum.TryParse(key?.GetValue(ModeValue)?.ToString(), ignoreCase: true, out LauncherMode mode)
                ? mode
                : LauncherMode.NoSteam;
        }
        catch
        {
            return LauncherMode.NoSteam;
        }
    }

    public void SaveMode(LauncherMode mode)
    {
        try
        {
            // CreateSubKey opens the key if it exists and creates it otherwise.
            using var key = Registry.CurrentUser.CreateSubKey(RegistryPath, writable: true);
            key.SetValue(ModeValue, mode.ToString(), RegistryValueKind.String);
        }
        catch
        {
        }
    }
}
