using System.IO.Compression;
using WelbeTor.Launcher.Core.Abstractions;
using WelbeTor.Launcher.Core.Models;
using WelbeTor.Launcher.Infrastructure.Shell;

namespace WelbeTor.Launcher.Infrastructure.Diagnostics;

/// <summary>
/// Packs config, state, logs and crash reports into one zip that a player can hand to support.
/// </summary>
public sealed class LauncherDiagnosticsService : ILauncherDiagnosticsService
{
    private readonly string _configFile;
    private readonly string _stateFile;
    private readonly string _logDirectory;
    private readonly string _crashDirectory;
    private readonly string _diagnosticsDirectory;
    private readonly ILauncherLogger _logger;

    /// <summary>
    /// The installation directory is not read: config.json, the bundle's one file from it, comes as
    /// its own path.
    /// </summary>
    public LauncherDiagnosticsService(
        string installationDirectory,
        string configFile,
        string stateFile,
        string logDirectory,
        string crashDirectory,
        string diagnosticsDirectory,
        ILauncherLogger logger)
    {
        _configFile = Path.GetFullPath(configFile);
        _stateFile = Path.GetFullPath(stateFile);
        _logDirectory = Path.GetFullPath(logDirectory);
        _crashDirectory = Path.GetFullPath(crashDirectory);
        _diagnosticsDirectory = Path.GetFullPath(diagnosticsDirectory);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<DiagnosticBundleResult> CreateBundleAsync(CancellationToken cancellationToken = default)
    {
        var createdUtc = DateTimeOffset.UtcNow;
        var archivePath = Path.Combine(_diagnosticsDirectory, $"diagnostics-{createdUtc:yyyyMMdd-HHmmss}.zip");
        var temporaryFile = $"{archivePath}.tmp";

        var sources = new List<(string File, string EntryName)>();
        foreach (var file in new[] { _configFile, _stateFile }.Where(File.Exists))
        {
            sources.Add((file, Path.GetFileName(file)));
        }

        sources.AddRange(Directory.EnumerateFiles(_logDirectory).Select(file => (file, "Logs/" + Path.GetFileName(file))));
        sources.AddRange(Directory.EnumerateFiles(_crashDirectory).Select(file => (file, "Crashes/" + Path.GetFileName(file))));

        try
        {
            await Task.Run(() => WriteArchive(temporaryFile, sources, cancellationToken), cancellationToken).ConfigureAwait(false);
            File.Move(temporaryFile, archivePath, overwrite: true);
        }
        finally
        {
            SafeDelete(temporaryFile);
        }

        var result = new DiagnosticBundleResult(archivePath, new FileInfo(archivePath).Length, sources.Count, createdUtc);
        await _logger.WriteAsync(
            LogLevel.Information,
            $"Created diagnostic bundle '{archivePath}' with {result.IncludedFileCount} files.",
            exception: null,
            cancellationToken).ConfigureAwait(false);
        return result;
    }

    public Task OpenDiagnosticsDirectoryAsync(CancellationToken cancellationToken = default)
        => ShellFolder.OpenAsync(_diagnosticsDirectory, _logger, cancellationToken);

    private static void WriteArchive(string archiveFile, IEnumerable<(string File, string EntryName)> sources, CancellationToken cancellationToken)
    {
        using var archive = ZipFile.Open(archiveFile, ZipArchiveMode.Create);
        foreach (var (file, entryName) in sources)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Shared read lets files that are still open for writing, such as today's log, be copied.
            using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            using var output = archive.CreateEntry(entryName, CompressionLevel.Optimal).Open();
            input.CopyTo(output);
        }
    }

    private static void SafeDelete(string filePath)
    {
        try
        {
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
        }
        catch
        {
            // A leftover temporary archive does not affect the bundle.
        }
    }
}
