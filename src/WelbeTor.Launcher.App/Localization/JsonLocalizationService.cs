/*
 * Loads one language's texts from a flat JSON object of key-to-text pairs in a directory and
 * copies every pair into the application resources. A language with no file falls back to en.json.
 * Get looks keys up in the last loaded set and returns the key itself when no text exists, so a
 * missing translation shows its key.
 */
using System.Text.Json;
using System.Windows;
using WelbeTor.Launcher.Core.Abstractions;
using WelbeTor.Launcher.Core.Models;

namespace WelbeTor.Launcher.App.Localization;

/// <summary>
/// Puts one language's texts into the application resources, so the window's DynamicResource
/// texts follow a language switch at once.
/// </summary>
public sealed class JsonLocalizationService : ILocalizationService
{
    private const string FallbackLanguage = "en";

    private readonly string _directory;
    private readonly ILauncherLogger _logger;
    private Dictionary<string, string> _texts = new(StringComparer.Ordinal);

    public JsonLocalizationService(string directory, ILauncherLogger logger)
    {
        _directory = directory ?? throw new ArgumentNullException(nameof(directory));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    public string CurrentLanguage { get; private set; } = FallbackLanguage;

    public string Get(string key) => _texts.TryGetValue(key, out var text) ? text : key;

    public async Task ApplyAsync(string language, CancellationToken cancellationToken = default)
    {
        var file = Path.Combine(_directory, language + ".json");
        // Only a missing file triggers the fallback. An unreadable or malformed file throws to the
        // caller, and the previous texts and language stay in place. If en.json is missing too,
        // opening it throws.
        if (!File.Exists(file))
        {
            await _logger.WriteAsync(LogLevel.Warning, $"No texts for language '{language}'; using {FallbackLanguage}.", null, cancellationToken).ConfigureAwait(true);
            language = FallbackLanguage;
            file = Path.Combine(_directory, FallbackLanguage + ".json");
        }

        Dictionary<string, string>? texts;
        await using (var stream = File.OpenRead(file))
        {
            // The resources below belong to the UI thread, so the continuation must return to it.
            texts = await JsonSerializer.DeserializeAsync<Dictionary<string, string>>(stream, cancellationToken: cancellationToken).ConfigureAwait(true);
        }

        // A JSON document that is just null yields an empty set instead of failing.
        texts ??= new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var (key, text) in texts)
        {
            // Resources are only overwritten here, so a key that exists only in the previous
            // language keeps its old resource value.
            Application.Current.Resources[key] = text;
        }

        // The lookup set and CurrentLanguage change only after every resource has been written.
        _texts = texts;
        CurrentLanguage = language;
    }
}
