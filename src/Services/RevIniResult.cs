namespace CalreRix.KF.Launcher.Services;

/// <summary>Represents the result of reading RevIni.ini.</summary>
public sealed record RevIniResult(bool Success, string? Nickname, string Message);
