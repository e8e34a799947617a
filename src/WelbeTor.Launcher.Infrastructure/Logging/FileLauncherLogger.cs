using System.Text;
using WelbeTor.Launcher.Core.Abstractions;
using WelbeTor.Launcher.Core.Models;

namespace WelbeTor.Launcher.Infrastructure.Logging;

/// <summary>
/// Appends one line per entry to a log file named by the UTC date, in the self-updater's line form,
/// so both logs read alike; the gate keeps concurrent entries from interleaving.
/// </summary>
public sealed class FileLauncherLogger : ILauncherLogger
{
    private static readonly UTF8Encoding Utf8WithoutBom = new(false);

    private readonly string _logDirectory;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public FileLauncherLogger(string logDirectory)
    {
        _logDirectory = Path.GetFullPath(logDirectory);
        Directory.CreateDirectory(_logDirectory);
    }

    public async Task WriteAsync(LogLevel level, string message, Exception? exception = null, CancellationToken cancellationToken = default)
    {
        var now = DateTimeOffset.UtcNow;
        var line = new StringBuilder()
            .Append(now.ToString("O"))
            .Append(' ')
            .Append(level)
            .Append(' ')
            .Append(message.ReplaceLineEndings(" "));
        // Line breaks are flattened so every entry, stack trace included, stays one line.
        if (exception is not null)
        {
            line.Append(" | ").Append(exception.ToString().ReplaceLineEndings(" "));
        }

        line.AppendLine();
        var logFile = Path.Combine(_logDirectory, $"launcher-{now:yyyyMMdd}.log");

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await File.AppendAllTextAsync(logFile, line.ToString(), Utf8WithoutBom, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }
}
