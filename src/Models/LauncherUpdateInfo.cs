namespace CalreRix.KF.Launcher.Models;

public sealed record LauncherUpdateInfo(
    Version Version,
    Uri DownloadUri,
    string Sha256,
    long? Size,
    Uri? ReleaseNotesUri);
