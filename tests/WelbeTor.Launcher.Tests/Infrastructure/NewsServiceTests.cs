/*
 * Runs CachedWebsiteNewsService against a local StaticFileServer. Each call uses a new service on
 * the same news_cache.json, so the cache survives between instances. The tests cover four feed
 * formats read by explicit name and by auto detection, and the dropping of items with empty titles
 * or non-web links. They also cover markup stripping, entity decoding, cache freshness, forced
 * refresh, the offline answer, stale cache on fetch failure, and ordering by featured flag,
 * language and date.
 */
using WelbeTor.Launcher.Core.Models;
using WelbeTor.Launcher.Infrastructure.News;

namespace WelbeTor.Launcher.Tests.Infrastructure;

public sealed class NewsServiceTests
{
    private static readonly HttpClient Http = new();

    /// <summary>
    /// Every feed's valid item is dated to this instant. The JSON item writes 05:04:05+02:00, which
    /// must normalise to the same UTC time.
    /// </summary>
    private static readonly DateTimeOffset Published = new(2024, 1, 2, 3, 4, 5, TimeSpan.Zero);

    /// <summary>
    /// Each body holds exactly one valid item among invalid ones. RSS double-escapes its markup, so
    /// XML decoding gives "&lt;p&gt;Snow &amp;amp; ice&lt;/p&gt;" and stripping plus decoding gives
    /// "Snow &amp; ice". Atom skips the rel="edit" link. WordPress turns the numeric id into "42",
    /// &amp;#8211; into an en dash and sticky into featured.
    /// </summary>
    private static readonly Dictionary<string, (string Body, NewsArticle Expected)> Feeds = new()
    {
        ["json"] = ("""
            { "items": [
              { "id": 7, "category": "Patch", "published": "2024-01-02T05:04:05+02:00", "title": "Patch 1.2",
                "summary": "<p>Fixes &amp; <b>more</b></p>", "link": "https://127.0.0.1/n/7", "featured": true, "language": "en" },
              { "id": 8, "title": "", "link": "https://127.0.0.1/n/8" },
              { "id": 9, "title": "Bad link", "link": "javascript:alert(1)" } ] }
            """, new("7", "Patch", Published, "Patch 1.2", "Fixes & more", "https://127.0.0.1/n/7", true, "en")),
        ["rss"] = ("""
            <?xml version="1.0"?><rss version="2.0"><channel><title>News</title>
              <item><guid>r1</guid><category>Event</category><pubDate>Tue, 02 Jan 2024 03:04:05 +0000</pubDate>
                <title>Winter event</title><description>&lt;p&gt;Snow &amp;amp; ice&lt;/p&gt;</description><link>http://127.0.0.1/n/r1</link></item>
              <item><title>Bad link</title><link>ftp://127.0.0.1/n/r2</link></item>
            </channel></rss>
            """, new("r1", "Event", Published, "Winter event", "Snow & ice", "http://127.0.0.1/n/r1", false, "")),
        ["atom"] = ("""
            <feed xmlns="http://www.w3.org/2005/Atom"><title>News</title>
              <entry><id>a1</id><category term="Maintenance"/><updated>2024-01-02T03:04:05Z</updated><title>Downtime</title>
                <content>Servers rest</content><link rel="edit" href="https://127.0.0.1/edit/a1"/><link href="https://127.0.0.1/n/a1"/></entry>
              <entry><id>a2</id><title>Bad link</title><link href="mailto:x@127.0.0.1"/></entry>
            </feed>
            """, new("a1", "Maintenance", Published, "Downtime", "Servers rest", "https://127.0.0.1/n/a1", false, "")),
        ["wordpress"] = ("""
            [ { "id": 42, "date_gmt": "2024-01-02T03:04:05", "title": { "rendered": "Hello &#8211; world" },
                "excerpt": { "rendered": "<p>First post</p>\n" }, "link": "https://127.0.0.1/?p=42", "sticky": true },
              { "id": 43, "title": { "rendered": "Bad link" }, "link": "/relative" } ]
            """, new("42", "", Published, "Hello \u2013 world", "First post", "https://127.0.0.1/?p=42", true, ""))
    };

    [Theory]
    [InlineData("json", "json")]
    [InlineData("rss", " RSS ")]
    [InlineData("atom", "atom")]
    [InlineData("wordpress", "WordPress")]
    [InlineData("json", "auto")]
    [InlineData("rss", "auto")]
    [InlineData("atom", "auto")]
    [InlineData("wordpress", "auto")]
    public async Task EachFormatIsReadAndInvalidItemsAreDropped(string feed, string format)
    {
        using var temp = new TempDirectory();
        await using var server = await StaticFileServer.StartAsync(temp.Combine("www"));
        File.WriteAllText(Path.Combine(server.Root, "feed"), Feeds[feed].Body);

        // The format names are given with padding and mixed case, and "auto" must detect each
        // body.
        var result = await NewService(temp).LoadAsync(new NewsFeedRequest { FeedUri = server.Url("feed"), Format = format });

        Assert.Equal(Feeds[feed].Expected, Assert.Single(result.Items));
        Assert.Equal($"{feed} feed from 127.0.0.1", result.SourceDescription);
        Assert.False(result.IsFromCache || result.IsStale);
    }

    [Fact]
    public async Task FreshCacheAnswersWithoutRequestUntilForceRefresh()
    {
        using var temp = new TempDirectory();
        var logger = new ListLogger();
        // This server is not in a using block because it is disposed partway through to simulate
        // going offline.
        var server = await StaticFileServer.StartAsync(temp.Combine("www"));
        File.WriteAllText(Path.Combine(server.Root, "feed.json"), Feeds["json"].Body);
        var request = new NewsFeedRequest { FeedUri = server.Url("feed.json") };

        var first = await NewService(temp, logger).LoadAsync(request);
        var cached = await NewService(temp, logger).LoadAsync(request);
        // The second instance is answered from the file cache, so the server sees one request and
        // RetrievedUtc keeps the first fetch's time.
        Assert.Single(server.Requests);
        Assert.Equal((true, false, first.RetrievedUtc), (cached.IsFromCache, cached.IsStale, cached.RetrievedUtc));
        Assert.Equal(first.Items, cached.Items);

        var refreshed = await NewService(temp, logger).LoadAsync(new NewsFeedRequest { FeedUri = request.FeedUri, ForceRefresh = true });
        Assert.Equal(2, server.Requests.Count);
        Assert.False(refreshed.IsFromCache);

        await server.DisposeAsync();
        // The cache is still fresh, so no request is attempted and no warning is logged even
        // though the server is gone.
        var offline = await NewService(temp, logger).LoadAsync(request);
        Assert.Equal((true, false), (offline.IsFromCache, offline.IsStale));
        Assert.Equal(first.Items, offline.Items);
        Assert.DoesNotContain(logger.Entries, entry => entry.Level == LogLevel.Warning);
    }

    [Theory]
    [InlineData(true, false)]
    [InlineData(true, true)]
    [InlineData(false, false)]
    [InlineData(false, true)]
    public async Task FailedFetchAnswersStaleCacheOrFails(bool cached, bool serverError)
    {
        using var temp = new TempDirectory();
        var logger = new ListLogger();
        await using var server = await StaticFileServer.StartAsync(temp.Combine("www"));
        var feed = Path.Combine(server.Root, "feed.json");
        File.WriteAllText(feed, Feeds["json"].Body);
        // CacheDuration of zero makes every cached entry expired, so each load fetches and can
        // fail.
        var request = new NewsFeedRequest { FeedUri = server.Url("feed.json"), CacheDuration = TimeSpan.Zero };
        if (cached)
        {
            await NewService(temp).LoadAsync(request);
        }

        if (serverError)
        {
            server.FailWithStatus = 503;
        }
        else
        {
            // A malformed body tests a parse failure, as opposed to the HTTP failure of the 503
            // case.
            File.WriteAllText(feed, "{ not a feed");
        }

        if (cached)
        {
            var stale = await NewService(temp, logger).LoadAsync(request);
            Assert.Equal((true, true), (stale.IsFromCache, stale.IsStale));
            Assert.Equal(Feeds["json"].Expected, Assert.Single(stale.Items));
        }
        else
        {
            // With nothing cached, the failure must surface to the caller.
            await Assert.ThrowsAnyAsync<Exception>(() => NewService(temp, logger).LoadAsync(request));
        }

        // Every case must log a warning carrying the exception, whether a stale answer was given
        // or not.
        Assert.Contains(logger.Entries, entry => entry.Level == LogLevel.Warning && entry.Exception is not null);
    }

    [Theory]
    [InlineData("a en 1,b de 5,c en 3 f,d - 2,e en 4", "en", 3, "c,e,d")]
    [InlineData("a en 1,b de 5,c en 3 f,d - 2,e en 4", "fr", 9, "d")]
    [InlineData("a en 1,b de 5,c en 3 f", "fr", 9, "c,b,a")]
    public async Task FeaturedFirstThenNewestInPreferredLanguage(string items, string language, int maxItems, string expected)
    {
        // Each item: id, language ("-" for none), day of January, "f" when featured.
        var feed = "[" + string.Join(",", items.Split(',').Select(item => item.Split(' ')).Select(part =>
            $$"""{ "id": "{{part[0]}}", "title": "T", "link": "https://127.0.0.1/{{part[0]}}", "language": "{{part[1].Trim('-')}}", "published": "2024-01-0{{part[2]}}", "featured": {{(part.Length > 3 ? "true" : "false")}} }""")) + "]";
        using var temp = new TempDirectory();
        await using var server = await StaticFileServer.StartAsync(temp.Combine("www"));
        File.WriteAllText(Path.Combine(server.Root, "feed.json"), feed);

        var result = await NewService(temp).LoadAsync(new NewsFeedRequest { FeedUri = server.Url("feed.json"), PreferredLanguage = language, MaxItems = maxItems });

        Assert.Equal(expected, string.Join(",", result.Items.Select(item => item.Id)));
    }

    /// <summary>
    /// Every service shares one HttpClient and the same cache file under data.
    /// </summary>
    private static CachedWebsiteNewsService NewService(TempDirectory temp, ListLogger? logger = null) =>
        new(Http, temp.Combine("data", "news_cache.json"), logger ?? new ListLogger());
}
