/*
 * Compares a computed CRC32 with a manifest checksum string. The string may be hex with or without
 * 0x, an unsigned decimal or a signed decimal. Format renders values as eight uppercase hex digits
 * for log messages.
 */
using System.Globalization;

namespace WelbeTor.Launcher.Patching.Integrity;

public static class LegacyChecksum
{
    public static bool Matches(uint actualCrc32, string expected)
    {
        // A blank expected value never matches, so such an entry is never treated as current or
        // verified.
        if (string.IsNullOrWhiteSpace(expected))
        {
            return false;
        }

        var value = expected.Trim();

        if (value.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            return MatchesHex(value[2..], actualCrc32);
        }

        // Any hex letter means the value can only be hex, so the decimal parses are skipped.
        if (value.Any(character => character is >= 'a' and <= 'f' or >= 'A' and <= 'F'))
        {
            return MatchesHex(value, actualCrc32);
        }

        if (uint.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unsigned)
            && unsigned == actualCrc32)
        {
            return true;
        }

        // Example: for actual 0xFFFFFFFF and expected "-1", the unsigned parse fails, but -1
        // equals unchecked((int)0xFFFFFFFF), so the values match.
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var signed)
            && signed == unchecked((int)actualCrc32))
        {
            return true;
        }

        // A digit-only string of up to eight characters that matched neither decimal form is tried
        // as hex; for example, "10" matches an actual value of 0x10.
        return value.Length <= 8 && MatchesHex(value, actualCrc32);
    }

    public static string Format(uint crc32) => crc32.ToString("X8", CultureInfo.InvariantCulture);

    private static bool MatchesHex(string value, uint actualCrc32) =>
        uint.TryParse(value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var parsed)
        && parsed == actualCrc32;
}
