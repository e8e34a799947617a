/*
 * Immutable record holding PatchEntry items and a SourceUri that may be null.
 */
namespace WelbeTor.Launcher.Patching.Models;

public sealed record PatchManifest(IReadOnlyList<PatchEntry> Entries, Uri? SourceUri);
