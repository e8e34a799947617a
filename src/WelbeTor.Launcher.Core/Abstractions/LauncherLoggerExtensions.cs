using WelbeTor.Launcher.Core.Models;

namespace WelbeTor.Launcher.Core.Abstractions;

/// <summary>
/// Lets retry loops note a warning without awaiting the log write.
/// </summary>
public static class LauncherLoggerExtensions
{
    public static void Warning(this ILauncherLogger logger, string message) =>
        _ = logger.WriteAsync(LogLevel.Warning, message);
}
