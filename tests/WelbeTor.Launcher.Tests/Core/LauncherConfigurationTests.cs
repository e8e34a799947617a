/*
 * Checks LauncherConfiguration.Validate. Valid builds a passing configuration, two variants are
 * accepted, and a table of single-field changes must each throw LauncherConfigurationException
 * naming that field in quotes.
 */
using WelbeTor.Launcher.Core.Models;

namespace WelbeTor.Launcher.Tests.Core;

public sealed class LauncherConfigurationTests
{
    /// <summary>
    /// The defaults pass validation. Each parameter overrides one field, so every refusal row
    /// breaks exactly one rule.
    /// </summary>
    private static LauncherConfiguration Valid(
        string title = "WELBETOR",
        string patchList = "https://updates.example.test/patch/patchlist.xml",
        string game = "Bin/Game.exe",
        string newsFormat = "rss",
        int newsMaxItems = 6,
        int newsCacheHours = 6,
        int newsTimeoutSeconds = 8,
        string selfUpdater = "Updater/WELBETOR.SelfUpdater.exe",
        string thumbprint = "") => new()
    {
        Title = title,
        PatchList = patchList,
        Game = game,
        Updater = "https://updates.example.test/launcher/WELBETORLauncher.exe",
        Website = "https://example.test/",
        Discord = "https://discord.example.test/invite",
        NewsFeed = "https://example.test/feed",
        NewsFormat = newsFormat,
        NewsMaxItems = newsMaxItems,
        NewsCacheHours = newsCacheHours,
        NewsTimeoutSeconds = newsTimeoutSeconds,
        SelfUpdater = selfUpdater,
        TrustedPublisherThumbprint = thumbprint
    };

    [Fact]
    public void CompleteConfigurationPasses()
    {
        // These cases show that NewsFormat is accepted with surrounding spaces and mixed case, and
        // that thumbprints of 40 or 64 hex characters in either case pass. SelfUpdater may differ
        // from the default only in letter case and backslashes.
        Valid(newsFormat: " Atom ", thumbprint: new string('a', 40)).Validate();
        Valid(selfUpdater: "updater\\welbetor.selfupdater.exe", thumbprint: new string('F', 64)).Validate();
    }

    /// <summary>
    /// The rows probe the edges. NewsMaxItems fails at 0 and 13, NewsCacheHours at 169 and
    /// NewsTimeoutSeconds at 1. A thumbprint fails at 39 characters or with a non-hex letter.
    /// </summary>
    public static TheoryData<LauncherConfiguration, string> Refusals => new()
    {
        { Valid(title: " "), "Title" },
        { Valid(patchList: "ftp://updates.example.test/patchlist.xml"), "PatchList" },
        { Valid(patchList: "patch/patchlist.xml"), "PatchList" },
        { Valid(game: "/opt/game/Game.exe"), "Game" },
        { Valid(game: "Bin/../../Game.exe"), "Game" },
        { Valid(game: "C:Game.exe"), "Game" },
        { Valid(newsFormat: "html"), "NewsFormat" },
        { Valid(newsMaxItems: 0), "NewsMaxItems" },
        { Valid(newsMaxItems: 13), "NewsMaxItems" },
        { Valid(newsCacheHours: 169), "NewsCacheHours" },
        { Valid(newsTimeoutSeconds: 1), "NewsTimeoutSeconds" },
        { Valid(selfUpdater: "Updater/Other.exe"), "SelfUpdater" },
        { Valid(thumbprint: new string('a', 39)), "TrustedPublisherThumbprint" },
        { Valid(thumbprint: new string('g', 40)), "TrustedPublisherThumbprint" },
    };

    [Theory]
    [MemberData(nameof(Refusals))]
    public void InvalidValueIsRefusedByName(LauncherConfiguration configuration, string property)
    {
        var exception = Assert.Throws<LauncherConfigurationException>(configuration.Validate);
        // The property name must appear inside single quotes, so a row cannot pass on an unrelated
        // message.
        Assert.Contains($"'{property}'", exception.Message);
    }
}
