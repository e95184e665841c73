/*
 * Parses version strings of the form major.minor.patch, with optional -prerelease and +build
 * parts, and orders them by semantic-versioning precedence. TryParse splits the text into three
 * integers and a list of prerelease identifiers, and Parse wraps it with a FormatException that
 * names the description. CompareTo compares the integers first, then the prerelease identifiers
 * through CompareIdentifiers.
 */
using System.Diagnostics.CodeAnalysis;

namespace ValtaLor.BundledPlugins;

/// <summary>
/// A semantic version, major.minor.patch with an optional -prerelease and +build part; the build
/// part is ignored when comparing, and a prerelease sorts before its release.
/// </summary>
public sealed class ValtaLorSemanticVersion : IComparable<ValtaLorSemanticVersion>
{
    private readonly int[] _numbers;
    private readonly string[] _prerelease;

    private ValtaLorSemanticVersion(int[] numbers, string[] prerelease)
    {
        _numbers = numbers;
        _prerelease = prerelease;
    }

    public static ValtaLorSemanticVersion Parse(string? text, string description)
        => TryParse(text, out var version)
            ? version
            : throw new FormatException($"{description} '{text}' is not a valid semantic version.");

    public static bool TryParse(string? text, [NotNullWhen(true)] out ValtaLorSemanticVersion? version)
    {
        version = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        // Everything from the first '+' on is dropped, and only the first '-' splits off the
        // prerelease. For example, "1.2.3-rc-1+b7" gives the numbers 1, 2, 3 and the prerelease
        // "rc-1".
        var core = text.Trim().Split('+')[0];
        var dash = core.IndexOf('-');
        var prerelease = dash < 0 ? [] : core[(dash + 1)..].Split('.');
        var parts = (dash < 0 ? core : core[..dash]).Split('.');
        var numbers = new int[3];
        // Exactly three numeric parts are required, and an empty prerelease identifier, as in
        // "1.2.3-" or "1.2.3-a..b", fails.
        if (parts.Length != 3 || prerelease.Any(string.IsNullOrEmpty))
            return false;
        for (var i = 0; i < 3; i++)
        {
            // NumberStyles.None allows digits only, so signs and spaces fail, and so do values
            // beyond int.MaxValue.
            if (!int.TryParse(parts[i], System.Globalization.NumberStyles.None, null, out numbers[i]))
                return false;
        }

        version = new ValtaLorSemanticVersion(numbers, prerelease);
        return true;
    }

    public int CompareTo(ValtaLorSemanticVersion? other)
    {
        if (other is null)
            return 1;
        for (var i = 0; i < 3; i++)
        {
            if (_numbers[i] != other._numbers[i])
                return _numbers[i].CompareTo(other._numbers[i]);
        }

        // A release outranks its prereleases: when only one side has a prerelease list, the side
        // with the longer list is lower. When both lists are empty, the result is 0.
        if (_prerelease.Length == 0 || other._prerelease.Length == 0)
            return other._prerelease.Length.CompareTo(_prerelease.Length);
        for (var i = 0; i < Math.Min(_prerelease.Length, other._prerelease.Length); i++)
        {
            var result = CompareIdentifiers(_prerelease[i], other._prerelease[i]);
            if (result != 0)
                return result;
        }

        // When all shared identifiers are equal, the shorter list is lower, so 1.0.0-alpha <
        // 1.0.0-alpha.1.
        return _prerelease.Length.CompareTo(other._prerelease.Length);
    }

    /// <summary>
    /// Numeric identifiers compare as numbers and sort before alphanumeric ones.
    /// </summary>
    private static int CompareIdentifiers(string first, string second)
    {
        var firstIsNumber = long.TryParse(first, out var firstNumber);
        var secondIsNumber = long.TryParse(second, out var secondNumber);
        if (firstIsNumber && secondIsNumber)
            return firstNumber.CompareTo(secondNumber);
        // A mixed pair puts the numeric identifier lower, so "2" < "alpha". Two text identifiers
        // compare ordinally, so "Beta" < "alpha".
        if (firstIsNumber != secondIsNumber)
            return firstIsNumber ? -1 : 1;
        return string.CompareOrdinal(first, second);
    }
}
