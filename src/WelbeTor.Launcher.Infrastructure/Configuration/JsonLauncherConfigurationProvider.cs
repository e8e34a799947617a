using System.Text.Json;
using WelbeTor.Launcher.Core.Abstractions;
using WelbeTor.Launcher.Core.Models;

namespace WelbeTor.Launcher.Infrastructure.Configuration;

/// <summary>
/// Reads config.json and validates it, so every way the file can be unusable reaches the caller as
/// one LauncherConfigurationException.
/// </summary>
public sealed class JsonLauncherConfigurationProvider : ILauncherConfigurationProvider
{
    private readonly string _configFile;
    private readonly ILauncherLogger _logger;

    public JsonLauncherConfigurationProvider(string configFile, ILauncherLogger logger)
    {
        _configFile = Path.GetFullPath(configFile);
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public async Task<LauncherConfiguration> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var configuration = await ReadAsync(cancellationToken).ConfigureAwait(false)
                ?? throw new LauncherConfigurationException($"Configuration file '{_configFile}' holds no configuration.");
            configuration.Validate();

            await _logger.WriteAsync(
                LogLevel.Information,
                $"Loaded launcher configuration from '{_configFile}'.",
                exception: null,
                cancellationToken).ConfigureAwait(false);
            return configuration;
        }
        catch (LauncherConfigurationException exception)
        {
            await _logger.WriteAsync(LogLevel.Error, exception.Message, exception, cancellationToken).ConfigureAwait(false);
            throw;
        }
    }

    private async Task<LauncherConfiguration?> ReadAsync(CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = new FileStream(
                _configFile,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 16 * 1024,
                useAsync: true);

            return await JsonSerializer.DeserializeAsync<LauncherConfiguration>(
                stream,
                cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            throw new LauncherConfigurationException($"Configuration file '{_configFile}' was not found.", exception);
        }
        catch (JsonException exception)
        {
            throw new LauncherConfigurationException($"Configuration file '{_configFile}' is not valid JSON.", exception);
        }
    }
}
