using WelbeTor.Launcher.Patching.Exceptions;

namespace WelbeTor.Launcher.Patching.Paths;

/// <summary>
/// patchlist.xml names files that land on disk and in URLs, so a hostile manifest must not
/// escape the installation folder or the patch server's folder.
/// </summary>
public static class PatchPath
{
    public static string NormalizeRelative(string value)
    {
        // The same rule LauncherConfiguration applies to Game: no root, no "." or ".." segment,
        // no colon (drive-relative or stream paths).
        var parts = value.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (Path.IsPathRooted(value) || parts.Length == 0 ||
            parts.Any(part => part is "." or ".." || part.Contains(':')))
        {
            throw new PatchManifestException($"The manifest contains unsafe archive path '{value}'.");
        }

        return string.Join('/', parts);
    }

    public static string CombineUnderRoot(string root, string relativePath)
    {
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        var fullPath = Path.GetFullPath(Path.Combine(fullRoot, relativePath));
        if (!fullPath.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new PatchException($"'{relativePath}' resolves outside '{root}'.");
        }

        return fullPath;
    }

    public static Uri BuildPayloadUri(Uri patchListUri, string compressedFileName) =>
        new(patchListUri, string.Join('/', compressedFileName.Split('/').Select(Uri.EscapeDataString)));
}
