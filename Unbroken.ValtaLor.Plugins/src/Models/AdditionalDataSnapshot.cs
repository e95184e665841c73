/*
 * Copies a string-to-string map into a new ordinal-keyed dictionary and wraps it read-only,
 * rejecting blank keys and null values as it copies. Later changes to the caller's dictionary do
 * not reach the returned snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Unbroken.ValtaLor.Plugins.Models;

internal static class AdditionalDataSnapshot
{
    internal static IReadOnlyDictionary<string, string> Copy(
        IReadOnlyDictionary<string, string> value)
    {
        ArgumentNullException.ThrowIfNull(value);

        // Keys are compared ordinally, so "Id" and "id" are kept as two separate entries.
        var values = new Dictionary<string, string>(value.Count, StringComparer.Ordinal);
        foreach (var item in value)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(item.Key);
            ArgumentNullException.ThrowIfNull(item.Value);
            values.Add(item.Key, item.Value);
        }

        return new ReadOnlyDictionary<string, string>(values);
    }
}
