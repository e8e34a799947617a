namespace WelbeTor.Launcher.Updating.Models;

/// <summary>
/// One progress report of a check; TotalBytes is null while the length is unknown.
/// </summary>
public sealed record SelfUpdateProgress(SelfUpdateStage Stage, string Message, long BytesReceived, long? TotalBytes, long BytesPerSecond);
