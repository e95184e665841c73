/*
 * Represents localizable text as a required fallback format string plus arguments, with an
 * optional resource key. The key is validated when it is set through an object initializer.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Unbroken.ValtaLor.Plugins.Models.Localization;

public sealed class PluginText
{
    private string resourceKey;

    public PluginText(string fallbackFormat, params object[] formatArguments)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fallbackFormat);
        ArgumentNullException.ThrowIfNull(formatArguments);

        FallbackFormat = fallbackFormat;
        // Copies the argument array, so later writes to the caller's array do not change
        // FormatArguments.
        FormatArguments = new ReadOnlyCollection<object>(formatArguments.ToArray());
    }

    /// <summary>
    /// This conversion lets a plain string be used wherever PluginText is expected. A null or blank
    /// string throws.
    /// </summary>
    public static implicit operator PluginText(string fallbackText)
    {
        return new PluginText(fallbackText);
    }

    public string FallbackFormat { get; }

    public IReadOnlyList<object> FormatArguments { get; }

    public string ResourceKey
    {
        get => resourceKey;
        init
        {
            // Null means no key. An empty or blank key, a key of 257 or more characters, or a key
            // containing a tab or newline is rejected.
            if (value is not null
                && (string.IsNullOrWhiteSpace(value)
                    || value.Length > 256
                    || value.Any(character => char.IsControl(character))))
            {
                throw new ArgumentException(
                    "A plugin text resource key cannot be empty, contain control characters, or exceed 256 characters.",
                    nameof(ResourceKey));
            }

            resourceKey = value;
        }
    }
}
