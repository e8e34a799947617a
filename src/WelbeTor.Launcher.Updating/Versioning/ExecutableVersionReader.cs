/*
 * Reads an executable's Windows version resource and extracts its first dotted version number,
 * trying FileVersion first and then ProductVersion. If neither yields a version that
 * Version.TryParse accepts, it throws SelfUpdateSecurityException.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using WelbeTor.Launcher.Updating.Exceptions;

namespace WelbeTor.Launcher.Updating.Versioning;

public sealed partial class ExecutableVersionReader
{
    [GeneratedRegex(@"\d+(?:\.\d+){1,3}", RegexOptions.CultureInvariant)]
    private static partial Regex VersionPattern();

    public Version Read(string executablePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);

        FileVersionInfo info = FileVersionInfo.GetVersionInfo(executablePath);
        foreach (string candidate in new[] { info.FileVersion ?? string.Empty, info.ProductVersion ?? string.Empty })
        {
            Match match = VersionPattern().Match(candidate);
            // A match can still fail to parse, for example when a part exceeds the int range, and
            // the loop then moves on to the next candidate.
            if (match.Success && Version.TryParse(match.Value, out Version? version))
            {
                return version;
            }
        }

        throw new SelfUpdateSecurityException("The downloaded launcher does not contain a valid Windows file version.");
    }
}
