/*
 * Settings for one news load: only FeedUri must be set, and the rest default to format "auto", six
 * items, a six-hour cache, an eight-second timeout and language "en".
 */
using System;

namespace WelbeTor.Launcher.Core.Models;

public sealed class NewsFeedRequest
{
    public required Uri FeedUri { get; init; }

    public string Format { get; init; } = "auto";

    public int MaxItems { get; init; } = 6;

    public TimeSpan CacheDuration { get; init; } = TimeSpan.FromHours(6);

    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(8);

    public string PreferredLanguage { get; init; } = "en";

    public bool ForceRefresh { get; init; }
}
