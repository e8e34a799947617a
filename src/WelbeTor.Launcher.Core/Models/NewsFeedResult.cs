/*
 * Immutable record of the loaded news items, their retrieval time, cache and staleness flags, and
 * a source description.
 */
using System;
using System.Collections.Generic;

namespace WelbeTor.Launcher.Core.Models;

public sealed record NewsFeedResult(
    IReadOnlyList<NewsArticle> Items,
    DateTimeOffset RetrievedUtc,
    bool IsFromCache,
    bool IsStale,
    string SourceDescription);
