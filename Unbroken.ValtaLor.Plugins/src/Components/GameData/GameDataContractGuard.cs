/*
 * Validates ID strings and takes read-only snapshots of caller collections for the game-data
 * types, reporting each failure under the caller's parameter name. GameId applies Id's rule with a
 * larger length limit, and CopyIds applies GameId to each element as it copies.
 */
using System.Collections.ObjectModel;

namespace Unbroken.ValtaLor.Plugins.Components.GameData;

internal static class GameDataContractGuard
{
    /// <summary>
    /// 256 * 1024 is 262,144 characters, against Id's default limit of 1,024.
    /// </summary>
    internal const int MaximumGameIdLength = 256 * 1024;

    internal static void GameId(string? value, string parameterName) =>
        Id(value, parameterName, MaximumGameIdLength);

    internal static void Id(string? value, string parameterName, int maximumLength = 1_024)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        // Length counts UTF-16 code units, so a string of exactly maximumLength passes; any
        // control character, such as a tab or newline, fails.
        if (value.Length > maximumLength || value.Any(char.IsControl))
        {
            throw new ArgumentException("IDs must be bounded and contain no control characters.", parameterName);
        }
    }

    internal static IReadOnlyCollection<T> Copy<T>(
        IReadOnlyCollection<T>? values,
        string parameterName)
    {
        ArgumentNullException.ThrowIfNull(values, parameterName);
        var copy = new List<T>(values.Count);
        foreach (var value in values)
        {
            // One null element rejects the whole input, and copying into a private list means
            // later changes to the caller's collection never reach the result.
            ArgumentNullException.ThrowIfNull(value, parameterName);
            copy.Add(value);
        }

        return new ReadOnlyCollection<T>(copy);
    }

    internal static IReadOnlyCollection<string> CopyStrings(
        IReadOnlyCollection<string>? values,
        string parameterName)
    {
        ArgumentNullException.ThrowIfNull(values, parameterName);
        var copy = new List<string>(values.Count);
        foreach (var value in values)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
            copy.Add(value);
        }

        return new ReadOnlyCollection<string>(copy);
    }

    internal static IReadOnlyCollection<string> CopyIds(
        IReadOnlyCollection<string>? values,
        string parameterName)
    {
        ArgumentNullException.ThrowIfNull(values, parameterName);
        var copy = new List<string>(values.Count);
        foreach (var value in values)
        {
            GameId(value, parameterName);
            copy.Add(value);
        }

        return new ReadOnlyCollection<string>(copy);
    }
}
