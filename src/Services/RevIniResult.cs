namespace CalreRix.KF.Launcher.Services;

/// <summary>Represents the result of reading or updating rev.ini.</summary>
public sealed record RevIniResult(bool Success, string? Nickname, string Message);
