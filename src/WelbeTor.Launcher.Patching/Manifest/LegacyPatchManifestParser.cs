/*
 * Loads patchlist.xml into an XDocument with DTDs and external resolution disabled, then turns
 * every element named archive, at any depth and in any case or namespace, into a PatchEntry. Each
 * entry needs non-blank filename, checksum, original and size attributes. Paths are normalized and
 * must be unique ignoring case, and sizes must be non-negative integers. Every failure surfaces as
 * a PatchManifestException.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using WelbeTor.Launcher.Patching.Abstractions;
using WelbeTor.Launcher.Patching.Exceptions;
using WelbeTor.Launcher.Patching.Models;
using WelbeTor.Launcher.Patching.Paths;

namespace WelbeTor.Launcher.Patching.Manifest;

public sealed class LegacyPatchManifestParser : IPatchManifestParser
{
    public async Task<PatchManifest> ParseAsync(
        Stream xmlStream,
        Uri? sourceUri = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(xmlStream);

        // Prohibit makes any DTD raise an XmlException, which is reported below as invalid XML;
        // CloseInput false leaves the caller's stream open for the caller to dispose.
        var settings = new XmlReaderSettings
        {
            Async = true,
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
            CloseInput = false
        };

        try
        {
            using var reader = XmlReader.Create(xmlStream, settings);
            var document = await XDocument.LoadAsync(
                    reader,
                    LoadOptions.None,
                    cancellationToken)
                .ConfigureAwait(false);

            var entries = new List<PatchEntry>();
            // Paths are compared after NormalizeRelative, so entries that differ only in letter
            // case count as duplicates.
            var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Falling back to an empty sequence when there is no root leaves entries empty, which
            // then trips the no-archive check.
            foreach (var archive in (document.Root?.DescendantsAndSelf() ?? [])
                         .Where(item => string.Equals(
                             item.Name.LocalName,
                             "archive",
                             StringComparison.OrdinalIgnoreCase)))
            {
                var relativePath = PatchPath.NormalizeRelative(
                    GetRequiredAttribute(archive, "filename"));

                var checksum = GetRequiredAttribute(archive, "checksum").Trim();
                var original = GetRequiredAttribute(archive, "original").Trim();
                var sizeText = GetRequiredAttribute(archive, "size").Trim();

                // The Integer style accepts surrounding whitespace and a sign, so '-5' parses but
                // fails the size check, and any value above long.MaxValue fails TryParse.
                if (!long.TryParse(
                    sizeText,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out var size) || size < 0)
                {
                    throw new PatchManifestException(
                        $"Archive '{relativePath}' has invalid size '{sizeText}'.");
                }

                // Runs after size validation, so a duplicate path with a bad size reports the size
                // error first.
                if (!seenPaths.Add(relativePath))
                {
                    throw new PatchManifestException(
                        $"The manifest contains duplicate archive path '{relativePath}'.");
                }

                entries.Add(new PatchEntry(relativePath, checksum, original, size));
            }

            if (entries.Count == 0)
            {
                throw new PatchManifestException(
                    "The patch manifest contains no archive elements.");
            }

            return new PatchManifest(entries, sourceUri);
        }
        catch (PatchManifestException)
        {
            // Rethrown unchanged so the messages built above are not wrapped by the later catches.
            throw;
        }
        catch (XmlException exception)
        {
            throw new PatchManifestException(
                "patchlist.xml is not valid XML.",
                exception);
        }
        catch (InvalidOperationException exception)
        {
            throw new PatchManifestException(
                "patchlist.xml could not be parsed.",
                exception);
        }
    }

    private static string GetRequiredAttribute(XElement element, string name)
    {
        // Takes the first attribute whose local name matches, ignoring case and namespace; the
        // value comes back untrimmed, so callers trim it.
        var attribute = element.Attributes()
            .FirstOrDefault(item => string.Equals(
                item.Name.LocalName,
                name,
                StringComparison.OrdinalIgnoreCase));

        if (attribute is null || string.IsNullOrWhiteSpace(attribute.Value))
        {
            throw new PatchManifestException(
                $"An archive element is missing required attribute '{name}'.");
        }

        return attribute.Value;
    }
}
