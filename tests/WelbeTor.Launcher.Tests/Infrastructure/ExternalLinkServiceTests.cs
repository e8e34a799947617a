/*
 * Checks that ExternalLinkService.OpenAsync throws ArgumentException for file, javascript,
 * absolute-path and scheme-less links, and writes no log entry for them.
 */
using WelbeTor.Launcher.Infrastructure.Shell;

namespace WelbeTor.Launcher.Tests.Infrastructure;

public sealed class ExternalLinkServiceTests
{
    [Theory]
    [InlineData("file:///etc/passwd")]
    [InlineData("javascript:alert(1)")]
    [InlineData("/usr/bin/env")]
    [InlineData("example.test/news")]
    public async Task NonWebLinkIsRefusedBeforeAnythingStarts(string url)
    {
        var logger = new ListLogger();
        await Assert.ThrowsAsync<ArgumentException>(() => new ExternalLinkService(logger).OpenAsync(url));
        Assert.Empty(logger.Entries);
    }
}
