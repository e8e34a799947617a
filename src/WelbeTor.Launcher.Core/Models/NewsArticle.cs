/*
 * Immutable positional record describing one news item; its publish time is nullable.
 */
using System;

namespace WelbeTor.Launcher.Core.Models;

public sealed record NewsArticle(
    string Id,
    string Category,
    DateTimeOffset? PublishedUtc,
    string Title,
    string Summary,
    string Link,
    bool IsFeatured,
    string Language);
