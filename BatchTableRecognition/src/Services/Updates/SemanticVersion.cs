/*
 * Parses version strings of the form major.minor.patch with an optional pre-release label and
 * orders them. Build metadata after '+' is dropped, so it never affects ordering. CompareTo
 * compares the three numbers in turn. When they are equal, a release ranks above any pre-release.
 * Two pre-releases are then compared label segment by segment.
 */
namespace BatchTableRecognition.Services.Updates;

internal readonly record struct SemanticVersion(int Major, int Minor, int Patch, string? PreRelease) :
    IComparable<SemanticVersion>
{
    public static bool TryParse(string value, out SemanticVersion version)
    {
        version = default;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Only the first '+' and the first '-' split the text, so labels may themselves contain
        // hyphens. For example, "1.2.3-rc-1+abc" becomes the numbers "1.2.3" and the label "rc-1".
        var withoutMetadata = value.Split('+', 2)[0];
        var prereleaseParts = withoutMetadata.Split('-', 2);
        var numbers = prereleaseParts[0].Split('.');
        // int.TryParse accepts leading zeros, so "01.2.3" parses as 1.2.3.
        if (numbers.Length != 3 || !int.TryParse(numbers[0], out var major)
            || !int.TryParse(numbers[1], out var minor) || !int.TryParse(numbers[2], out var patch)
            || major < 0 || minor < 0 || patch < 0)
        {
            return false;
        }

        version = new SemanticVersion(major, minor, patch, prereleaseParts.Length == 2 ? prereleaseParts[1] : null);
        return true;
    }

    public int CompareTo(SemanticVersion other)
    {
        var comparison = Major.CompareTo(other.Major);
        if (comparison != 0)
        {
            return comparison;
        }
        comparison = Minor.CompareTo(other.Minor);
        if (comparison != 0)
        {
            return comparison;
        }
        comparison = Patch.CompareTo(other.Patch);
        if (comparison != 0)
        {
            return comparison;
        }
        // With equal numbers, a release ranks above a pre-release: 1.0.0 > 1.0.0-beta.
        if (PreRelease is null && other.PreRelease is null)
        {
            return 0;
        }
        if (PreRelease is null)
        {
            return 1;
        }
        if (other.PreRelease is null)
        {
            return -1;
        }

        return ComparePreRelease(PreRelease, other.PreRelease);
    }

    /// <summary>
    /// Numeric segments compare as numbers and rank below non-numeric ones; other segments compare
    /// ordinally. A shorter label that matches the start of a longer one ranks lower. So "beta.2"
    /// &lt; "beta.11" and "alpha" &lt; "alpha.1".
    /// </summary>
    private static int ComparePreRelease(string left, string right)
    {
        var leftParts = left.Split('.');
        var rightParts = right.Split('.');
        var count = Math.Max(leftParts.Length, rightParts.Length);
        for (var i = 0; i < count; i++)
        {
            if (i >= leftParts.Length)
            {
                return -1;
            }
            if (i >= rightParts.Length)
            {
                return 1;
            }

            var leftNumeric = int.TryParse(leftParts[i], out var leftNumber);
            var rightNumeric = int.TryParse(rightParts[i], out var rightNumber);
            var comparison = leftNumeric && rightNumeric ? leftNumber.CompareTo(rightNumber)
                : leftNumeric ? -1 : rightNumeric ? 1 : string.CompareOrdinal(leftParts[i], rightParts[i]);
            if (comparison != 0)
            {
                return comparison;
            }
        }

        return 0;
    }
}
