/*
 * Provides the validation and read-only copying that the action models share.
 */
namespace Unbroken.ValtaLor.Plugins.Models.Actions;

/// <summary>
/// Centralises pure action-contract copying so immutable values validate consistently without one
/// model depending on another's private helpers.
/// </summary>
internal static class ActionContractGuard
{
    /// <summary>
    /// Returns a read-only copy of the strings and requires every one to be non-blank. More than
    /// maximumCount items throws ArgumentOutOfRangeException. This is checked against Count first
    /// and again while enumerating, so with maximumCount 2, a third item fails either way.
    /// </summary>
    internal static IReadOnlyCollection<string> CopyStringCollection(
        IReadOnlyCollection<string> values,
        string parameterName,
        int maximumCount = int.MaxValue)
    {
        ArgumentNullException.ThrowIfNull(values, parameterName);
        if (values.Count > maximumCount)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }

        var copied = new List<string>(values.Count);
        foreach (var value in values)
        {
            if (copied.Count == maximumCount)
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }

            ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
            copied.Add(value);
        }

        return copied.AsReadOnly();
    }

    /// <summary>
    /// Null is allowed; an empty or whitespace string throws.
    /// </summary>
    internal static void ThrowIfNullOrWhiteSpaceWhenNotNull(string? value, string parameterName)
    {
        if (value is not null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        }
    }
}
