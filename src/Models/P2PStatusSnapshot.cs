namespace CalreRix.KF.Launcher.Models;

public enum P2PUpdateState
{
    Ready,
    FetchingMetadata,
    CheckingFiles,
    Downloading,
    Seeding,
    Completed,
    Stopping,
    Stopped,
    Error
}

/// <summary>
/// Progress is 0-100; rates are bytes per second; Eta is null when it cannot be estimated.
/// </summary>
public sealed record P2PStatusSnapshot(
    P2PUpdateState State,
    string Message,
    double Progress,
    long DownloadRate,
    long UploadRate,
    long BytesDownloaded,
    long BytesUploaded,
    long TotalBytes,
    int ConnectedPeers,
    int TrackerCount,
    int WebSeedCount,
    TimeSpan? Eta)
{
    public static P2PStatusSnapshot Ready { get; } = new(
        P2PUpdateState.Ready, "Готов к проверке и обновлению файлов игры.", 0, 0, 0, 0, 0, 0, 0, 0, 0, null);
}
