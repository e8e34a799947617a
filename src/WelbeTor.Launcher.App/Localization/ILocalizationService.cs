/*
 * Exposes the active language, string lookup by key, and asynchronous language switching.
 */
namespace WelbeTor.Launcher.App.Localization;

public interface ILocalizationService
{
    string CurrentLanguage { get; }

    string Get(string key);

    Task ApplyAsync(string language, CancellationToken cancellationToken = default);
}
