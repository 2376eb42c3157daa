/*
 * Parses version strings of the form major.minor.patch, with an optional pre-release part and
 * optional build metadata, orders them by semantic-version precedence, and compares a server
 * minimum against the client version. TryParse validates text through the anchored regex plus a
 * leading-zero check. CompareTo ignores build metadata, which is never stored, and ranks a release
 * above its pre-releases. UpgradeMessage combines both to return either null or a prompt.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxlaRa.ClientPolicies;

public readonly record struct ClientPolicyVersion(
    int Major,
    int Minor,
    int Patch,
    string? PreRelease) : IComparable<ClientPolicyVersion>
{
    /// <summary>
    /// Groups 1 to 3 capture numbers without leading zeros and group 4 captures the pre-release
    /// part; build metadata is matched but not kept. \A and \z reject trailing text, including a
    /// newline, and NonBacktracking keeps matching linear.
    /// </summary>
    private static readonly Regex Format = new(
        @"\A(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)\.(0|[1-9][0-9]*)" +
        @"(?:-([0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*))?" +
        @"(?:\+[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?\z",
        RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    public static bool TryParse(string? text, out ClientPolicyVersion version)
    {
        version = default;
        // Null, empty and overlong input are rejected before the regex runs.
        if (string.IsNullOrEmpty(text) || text.Length > 128)
        {
            return false;
        }

        var match = Format.Match(text);
        // NumberStyles.None accepts digits only; a part above int.MaxValue fails, so
        // "3000000000.0.0" is rejected even though the regex matches it.
        if (!match.Success ||
            !int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var major) ||
            !int.TryParse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var minor) ||
            !int.TryParse(match.Groups[3].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var patch))
        {
            return false;
        }

        var preRelease = match.Groups[4].Success ? match.Groups[4].Value : null;
        if (preRelease is not null)
        {
            foreach (var part in preRelease.Split('.'))
            {
                // Purely numeric identifiers may not start with zero: "1.0.0-01" fails, while
                // "1.0.0-0" and "1.0.0-0a" pass.
                if (part.Length > 1 && part[0] == '0' && part.All(char.IsAsciiDigit))
                {
                    return false;
                }
            }
        }

        version = new ClientPolicyVersion(major, minor, patch, preRelease);
        return true;
    }

    public int CompareTo(ClientPolicyVersion other)
    {
        int result = Major.CompareTo(other.Major);
        if (result != 0)
        {
            return result;
        }

        result = Minor.CompareTo(other.Minor);
        if (result != 0)
        {
            return result;
        }

        result = Patch.CompareTo(other.Patch);
        if (result != 0)
        {
            return result;
        }

        // With no pre-release part, the release ranks higher: 1.0.0 is greater than 1.0.0-rc.1.
        if (PreRelease is null)
        {
            return other.PreRelease is null ? 0 : 1;
        }

        if (other.PreRelease is null)
        {
            return -1;
        }

        var left = PreRelease.Split('.');
        var right = other.PreRelease.Split('.');
        for (int i = 0; i < Math.Min(left.Length, right.Length); i++)
        {
            var leftIdentifier = left[i];
            var rightIdentifier = right[i];
            var leftNumeric = leftIdentifier.All(char.IsAsciiDigit);
            var rightNumeric = rightIdentifier.All(char.IsAsciiDigit);

            // Numeric identifiers compare by length and then ordinally, which works because
            // leading zeros are excluded, so "10" beats "9". Numeric identifiers sort before
            // alphanumeric ones, and alphanumeric identifiers compare by ordinal character codes,
            // so "Beta" sorts before "alpha".
            result = (leftNumeric, rightNumeric) switch
            {
                (true, true) when leftIdentifier.Length == rightIdentifier.Length => string.CompareOrdinal(leftIdentifier, rightIdentifier),
                (true, true) => leftIdentifier.Length.CompareTo(rightIdentifier.Length),
                (true, false) => -1,
                (false, true) => 1,
                _ => string.CompareOrdinal(leftIdentifier, rightIdentifier)
            };
            if (result != 0)
            {
                return result;
            }
        }

        // When all shared identifiers are equal, more identifiers wins: 1.0.0-alpha is less than
        // 1.0.0-alpha.1.
        return left.Length.CompareTo(right.Length);
    }

    /// <summary>
    /// Returns null when no minimum is configured or the current version meets it. An unparsable
    /// minimum yields a fixed configuration-error text, and an unparsable or missing current
    /// version counts as below the minimum.
    /// </summary>
    public static string? UpgradeMessage(string? minimum, string? current)
    {
        if (string.IsNullOrWhiteSpace(minimum))
        {
            return null;
        }

        if (!TryParse(minimum, out var requiredVersion))
        {
            return "服务端最低版本配置无效，请联系支持处理。";
        }

        return TryParse(current, out var currentVersion) && currentVersion.CompareTo(requiredVersion) >= 0
            ? null
            : $"请先升级至 {minimum} 或更高版本，再使用此联网业务。可在设置中检查更新；已有订单和账号查询仍可使用。";
    }
}
