/*
 * Represents the outcome of a form submission: a success flag, an optional overall error message
 * and per-field errors keyed case-insensitively. A successful result may carry neither kind of
 * error.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Models.Forms;

public sealed class PluginFormResult
{
    /// <summary>
    /// A null message stays null, but an empty or blank message makes the PluginText constructor
    /// throw.
    /// </summary>
    public PluginFormResult(
        bool succeeded,
        string errorMessage,
        IReadOnlyDictionary<string, PluginText> fieldErrors = null)
        : this(
            succeeded,
            errorMessage == null ? null : new PluginText(errorMessage),
            fieldErrors)
    {
    }

    public PluginFormResult(
        bool succeeded,
        PluginText errorMessage = null,
        IReadOnlyDictionary<string, PluginText> fieldErrors = null)
    {
        // Copies the errors into a case-insensitive dictionary. Input keys that differ only by
        // case, such as "Name" and "name", make Add throw.
        var errors = new Dictionary<string, PluginText>(StringComparer.OrdinalIgnoreCase);
        if (fieldErrors is not null)
        {
            foreach (var error in fieldErrors)
            {
                ArgumentException.ThrowIfNullOrWhiteSpace(error.Key);
                ArgumentNullException.ThrowIfNull(error.Value);
                errors.Add(error.Key, error.Value);
            }
        }

        // A failure with no messages is allowed. A success with any message or field error throws.
        if (succeeded && (errorMessage is not null || errors.Count > 0))
        {
            throw new ArgumentException(
                "A successful form submission cannot contain errors.",
                nameof(succeeded));
        }

        Succeeded = succeeded;
        ErrorMessage = errorMessage;
        FieldErrors = new ReadOnlyDictionary<string, PluginText>(errors);
    }

    public PluginText ErrorMessage { get; }

    public IReadOnlyDictionary<string, PluginText> FieldErrors { get; }

    public bool Succeeded { get; }
}
