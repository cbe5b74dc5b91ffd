namespace CalreRix.KF.Launcher.Models;

public sealed record LauncherUpdateInfo(
    Version Version,
    Uri DownloadUri,
    string Sha256,
    long? Size,
    Uri? ReleaseNotesUri);

/// <summary>
/// Update is set only when a newer version is published; Failed is true when the check itself failed.
/// </summary>
public sealed record LauncherUpdateCheckResult(LauncherUpdateInfo? Update, string Message, bool Failed);
