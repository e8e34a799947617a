/*
 * Shared JSON settings: camelCase property names, case-insensitive matching when reading, and
 * indented output.
 */
using System.Text.Json;

namespace WelbeTor.Launcher.Updating.Models;

public static class SelfUpdateJson
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };
}
