using System.Diagnostics;
using WelbeTor.Launcher.Core.Abstractions;
using WelbeTor.Launcher.Core.Models;

namespace WelbeTor.Launcher.Infrastructure.Shell;

/// <summary>
/// Opens a launcher folder in the system's file manager, as ExternalLinkService opens a link, so
/// the maintenance and diagnostics services share one way of doing it.
/// </summary>
internal static class ShellFolder
{
    public static async Task OpenAsync(string directory, ILauncherLogger logger, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // With shell execute a folder path opens in the system's file manager.
        Process.Start(new ProcessStartInfo
        {
            FileName = directory,
            UseShellExecute = true
        });

        await logger.WriteAsync(
            LogLevel.Information,
            $"Opened folder '{directory}'.",
            exception: null,
            cancellationToken).ConfigureAwait(false);
    }
}
