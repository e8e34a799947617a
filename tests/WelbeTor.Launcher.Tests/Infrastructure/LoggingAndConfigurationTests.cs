/*
 * Checks FileLauncherLogger's file naming and line format. It also checks
 * JsonLauncherConfigurationProvider loading a valid file, and failing on missing, malformed, null
 * or invalid content with LauncherConfigurationException plus an Error log entry.
 */
using System.Text;
using WelbeTor.Launcher.Core.Models;
using WelbeTor.Launcher.Infrastructure.Configuration;
using WelbeTor.Launcher.Infrastructure.Logging;

namespace WelbeTor.Launcher.Tests.Infrastructure;

public sealed class LoggingAndConfigurationTests
{
    /// <summary>
    /// SelfUpdater is left out, so the load test also checks its default.
    /// </summary>
    private const string ValidConfig = """
        {
          "Title": "WELBETOR",
          "PatchList": "http://127.0.0.1/patch/patchlist.xml",
          "Game": "Bin\\Game.exe",
          "Updater": "http://127.0.0.1/launcher/WELBETORLauncher.exe",
          "Website": "http://127.0.0.1/",
          "Discord": "http://127.0.0.1/discord",
          "GameArguments": "-windowed",
          "NewsMaxItems": 4
        }
        """;

    [Fact]
    public async Task LoggerWritesOneLinePerEntryWithLevelAndException()
    {
        using var temp = new TempDirectory();
        var logger = new FileLauncherLogger(temp.Combine("Logs"));

        await logger.WriteAsync(LogLevel.Information, "first entry");
        await logger.WriteAsync(LogLevel.Error, "second\nentry", new InvalidOperationException("broken\nstate"));

        var file = Assert.Single(Directory.GetFiles(temp.Combine("Logs")));
        // The file is named after the current UTC date.
        Assert.Equal($"launcher-{DateTimeOffset.UtcNow:yyyyMMdd}.log", Path.GetFileName(file));
        var bytes = File.ReadAllBytes(file);
        // A first byte of 0xEF would start a UTF-8 byte order mark, so this asserts the file is
        // written without one.
        Assert.NotEqual(0xEF, bytes[0]);
        // The newlines inside the message and the exception are expected to become spaces, so each
        // entry fills exactly one line.
        var lines = Encoding.UTF8.GetString(bytes).Split('\n', StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(2, lines.Length);
        // The first token is a timestamp with zero offset, meaning it is written in UTC.
        Assert.True(DateTimeOffset.TryParse(lines[0].Split(' ')[0], out var time) && time.Offset == TimeSpan.Zero);
        Assert.EndsWith(" Information first entry", lines[0]);
        Assert.Contains(" Error second entry | System.InvalidOperationException: broken state", lines[1]);
    }

    [Fact]
    public async Task ValidConfigurationLoads()
    {
        using var temp = new TempDirectory();
        File.WriteAllText(temp.Combine("config.json"), ValidConfig);

        var configuration = await new JsonLauncherConfigurationProvider(temp.Combine("config.json"), new ListLogger()).LoadAsync();

        Assert.Equal(("WELBETOR", "Bin\\Game.exe", "-windowed", 4), (configuration.Title, configuration.Game, configuration.GameArguments, configuration.NewsMaxItems));
        Assert.Equal("Updater/WELBETOR.SelfUpdater.exe", configuration.SelfUpdater);
    }

    [Theory]
    [InlineData(null, "was not found")]
    [InlineData("{ \"Title\": ", "is not valid JSON")]
    [InlineData("null", "holds no configuration")]
    [InlineData("{ \"Title\": \"WELBETOR\", \"PatchList\": \"patchlist.xml\" }", "'PatchList'")]
    public async Task UnusableConfigurationFailsWithConfigurationException(string? content, string expected)
    {
        using var temp = new TempDirectory();
        if (content is not null)
        {
            File.WriteAllText(temp.Combine("config.json"), content);
        }

        var logger = new ListLogger();
        var error = await Assert.ThrowsAsync<LauncherConfigurationException>(
            () => new JsonLauncherConfigurationProvider(temp.Combine("config.json"), logger).LoadAsync());

        Assert.Contains(expected, error.Message);
        Assert.Contains(logger.Entries, entry => entry.Level == LogLevel.Error);
    }
}
