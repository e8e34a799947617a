using System.Diagnostics;
using WelbeTor.Launcher.Core.Abstractions;
using WelbeTor.Launcher.Core.Models;

namespace WelbeTor.Launcher.Infrastructure.Game;

/// <summary>
/// Starts the game from a path relative to the installation folder; a path that resolves outside
/// that folder is refused, so config.json cannot point the launcher at another program.
/// </summary>
public sealed class GameProcessLauncher : IGameProcessLauncher
{
    private readonly string _installationDirectory;
    private readonly ILauncherLogger _logger;

    public GameProcessLauncher(string installationDirectory, ILauncherLogger logger)
    {
        _installationDirectory = Path.GetFullPath(installationDirectory);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public bool Exists(string relativeGamePath) => File.Exists(ResolveGamePath(relativeGamePath));

    public async Task LaunchAsync(string relativeGamePath, string? arguments = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var gamePath = ResolveGamePath(relativeGamePath);
        if (!File.Exists(gamePath))
        {
            throw new FileNotFoundException("The game executable was not found.", gamePath);
        }

        // The game runs from its own folder, where it expects to find its data files.
        var startInfo = new ProcessStartInfo
        {
            FileName = gamePath,
            Arguments = arguments ?? string.Empty,
            WorkingDirectory = Path.GetDirectoryName(gamePath)!,
            UseShellExecute = false
        };

        using var process = Process.Start(startInfo);

        await _logger.WriteAsync(
            LogLevel.Information,
            $"Started game '{gamePath}' (PID {process?.Id}).",
            exception: null,
            cancellationToken).ConfigureAwait(false);
    }

    private string ResolveGamePath(string relativeGamePath)
    {
        // config.json may use either separator, whatever the platform.
        var gamePath = Path.GetFullPath(Path.Combine(
            _installationDirectory,
            relativeGamePath.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar)));

        var relative = Path.GetRelativePath(_installationDirectory, gamePath);
        if (relative == ".." || relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            throw new ArgumentException("The game path must stay inside the installation directory.", nameof(relativeGamePath));
        }

        return gamePath;
    }
}
