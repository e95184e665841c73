/*
 * Describes one typed input field and validates its whole configuration in the main constructor.
 * That constructor checks option uniqueness, that options appear only on choice fields, default
 * values per type, and that help URI and label come as a pair. The string-label constructor and
 * the static factories all funnel into it. Minimum and Maximum can be set only by the Integer
 * factory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Models.Forms;

public sealed class PluginFormField : PluginFormElement
{
    /// <summary>
    /// Wraps the plain strings in PluginText. A null description or help label stays null, but a
    /// null or blank label makes the PluginText constructor throw.
    /// </summary>
    public PluginFormField(
        string id,
        string label,
        PluginFormFieldType type,
        string description = null,
        bool isRequired = false,
        string defaultValue = null,
        IReadOnlyList<PluginFormFieldOption> options = null,
        Uri helpUri = null,
        string helpLabel = null)
        : this(
            id,
            new PluginText(label),
            type,
            description == null ? null : new PluginText(description),
            isRequired,
            defaultValue,
            options,
            helpUri,
            helpLabel == null ? null : new PluginText(helpLabel))
    {
    }

    /// <summary>
    /// Both default to the full int range. The constructor does not check DefaultValue against
    /// them; only the Integer factory compares the default to the bounds.
    /// </summary>
    public int Minimum { get; private init; } = int.MinValue;

    public int Maximum { get; private init; } = int.MaxValue;

    public PluginFormField(
        string id,
        PluginText label,
        PluginFormFieldType type,
        PluginText description = null,
        bool isRequired = false,
        string defaultValue = null,
        IReadOnlyList<PluginFormFieldOption> options = null,
        Uri helpUri = null,
        PluginText helpLabel = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentNullException.ThrowIfNull(label);

        // Rejects numbers that are cast to the enum but not declared in it, for example
        // (PluginFormFieldType)999.
        if (!Enum.IsDefined(type))
        {
            throw new ArgumentOutOfRangeException(nameof(type));
        }

        // A null list becomes an empty array. A non-null list is copied, so later edits by the
        // caller cannot change Options.
        IReadOnlyList<PluginFormFieldOption> choiceOptions =
            options is null ? Array.Empty<PluginFormFieldOption>() : new List<PluginFormFieldOption>(options).AsReadOnly();
        // Values are compared ordinally, so "a" and "A" are distinct options, while an exact
        // repeat throws.
        var optionValues = new HashSet<string>(StringComparer.Ordinal);
        foreach (var option in choiceOptions)
        {
            ArgumentNullException.ThrowIfNull(option);
            if (!optionValues.Add(option.Value))
            {
                throw new ArgumentException(
                    "Choice option values must be unique.",
                    nameof(options));
            }
        }

        // A choice field with no options has nothing to pick from, so it is rejected.
        if (type is PluginFormFieldType.Choice && choiceOptions.Count == 0)
        {
            throw new ArgumentException(
                "A choice field must declare at least one option.",
                nameof(options));
        }

        if (type is not PluginFormFieldType.Choice && choiceOptions.Count > 0)
        {
            throw new ArgumentException(
                "Only choice fields can declare options.",
                nameof(options));
        }

        // Any default is rejected for a secret field, including an empty string.
        if (type is PluginFormFieldType.Secret && defaultValue is not null)
        {
            throw new ArgumentException(
                "Secret fields cannot declare a default value.",
                nameof(defaultValue));
        }

        // bool.TryParse ignores case, so "True" and "false" pass, while "1" or "yes" fail.
        if (type is PluginFormFieldType.Boolean
            && defaultValue is not null
            && !bool.TryParse(defaultValue, out _))
        {
            throw new ArgumentException(
                "A Boolean field default must be true or false.",
                nameof(defaultValue));
        }

        // The default must equal one option value exactly (ordinal). With options "a" and "b", a
        // default of "A" throws.
        if (type is PluginFormFieldType.Choice
            && defaultValue is not null
            && !optionValues.Contains(defaultValue))
        {
            throw new ArgumentException(
                "A choice field default must match a declared option value.",
                nameof(defaultValue));
        }

        // Parsing uses the invariant culture. "-42" passes, but "4.2", "1,000" and "3000000000"
        // (beyond int range) fail.
        if (type is PluginFormFieldType.Integer
            && defaultValue is not null
            && !int.TryParse(
                defaultValue,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out _))
        {
            throw new ArgumentException(
                "An integer field default must be a whole number.",
                nameof(defaultValue));
        }

        // The help URI and label must be given together or both omitted. The reported parameter is
        // the missing one; for example, a URI given without a label names helpLabel.
        if ((helpUri is null) != (helpLabel is null))
        {
            throw new ArgumentException(
                "A field help URI and label must be declared together.",
                helpUri is null ? nameof(helpUri) : nameof(helpLabel));
        }

        // A relative URI such as "docs/help" is rejected.
        if (helpUri is not null && !helpUri.IsAbsoluteUri)
        {
            throw new ArgumentException(
                "A field help URI must be absolute.",
                nameof(helpUri));
        }

        Id = id;
        Label = label;
        Type = type;
        Description = description;
        IsRequired = isRequired;
        DefaultValue = defaultValue;
        Options = choiceOptions;
        HelpUri = helpUri;
        HelpLabel = helpLabel;
    }

    public string DefaultValue { get; }

    public override PluginText Description { get; }

    public string Id { get; }

    public PluginText HelpLabel { get; }

    public Uri HelpUri { get; }

    public bool IsRequired { get; }

    public override PluginText Label { get; }

    public IReadOnlyList<PluginFormFieldOption> Options { get; }

    public PluginFormFieldType Type { get; }

    /// <summary>
    /// bool.ToString yields "True" or "False", which the Boolean default check accepts.
    /// </summary>
    public static PluginFormField Boolean(
        string id,
        PluginText label,
        bool defaultValue = false,
        PluginText description = null)
    {
        return new PluginFormField(
            id,
            label,
            PluginFormFieldType.Boolean,
            description,
            defaultValue: defaultValue.ToString());
    }

    /// <summary>
    /// Text, FilePath and FolderPath defaults pass through unchecked, because the constructor
    /// validates defaults only for Secret, Boolean, Choice and Integer.
    /// </summary>
    public static PluginFormField Text(
        string id,
        PluginText label,
        string defaultValue = null,
        PluginText description = null)
    {
        return new PluginFormField(
            id,
            label,
            PluginFormFieldType.Text,
            description,
            defaultValue: defaultValue);
    }

    /// <summary>
    /// Checks the range before building the field, then sets the bounds through the object
    /// initializer. With minimum 1 and the default left at 0, it throws, so a positive minimum
    /// needs an explicit default. An inverted range also throws, and it is reported under
    /// defaultValue.
    /// </summary>
    public static PluginFormField Integer(
        string id,
        PluginText label,
        int defaultValue = 0,
        int minimum = int.MinValue,
        int maximum = int.MaxValue,
        PluginText description = null)
    {
        if (minimum > maximum || defaultValue < minimum || defaultValue > maximum)
        {
            throw new ArgumentOutOfRangeException(nameof(defaultValue));
        }

        return new PluginFormField(
            id,
            label,
            PluginFormFieldType.Integer,
            description,
            defaultValue: defaultValue.ToString(CultureInfo.InvariantCulture))
        {
            Minimum = minimum,
            Maximum = maximum
        };
    }

    /// <summary>
    /// Null or empty choices make the constructor throw, because a choice field needs at least one
    /// option.
    /// </summary>
    public static PluginFormField Choice(
        string id,
        PluginText label,
        IReadOnlyList<PluginFormFieldOption> choices,
        string defaultValue = null,
        PluginText description = null)
    {
        return new PluginFormField(
            id,
            label,
            PluginFormFieldType.Choice,
            description,
            defaultValue: defaultValue,
            options: choices);
    }

    public static PluginFormField FilePath(
        string id,
        PluginText label,
        string defaultValue = null,
        PluginText description = null)
    {
        return new PluginFormField(
            id,
            label,
            PluginFormFieldType.FilePath,
            description,
            defaultValue: defaultValue);
    }

    public static PluginFormField FolderPath(
        string id,
        PluginText label,
        string defaultValue = null,
        PluginText description = null)
    {
        return new PluginFormField(
            id,
            label,
            PluginFormFieldType.FolderPath,
            description,
            defaultValue: defaultValue);
    }

    /// <summary>
    /// This override only narrows the return type; the base clone is always a PluginFormField.
    /// </summary>
    public override PluginFormField VisibleWhen(string key, string value)
    {
        return (PluginFormField)base.VisibleWhen(key, value);
    }
}

/// <summary>
/// Defines one choice entry. Its value may be empty but not null, and its label is required.
/// </summary>
public sealed class PluginFormFieldOption
{
    public PluginFormFieldOption(string value, string label)
        : this(value, new PluginText(label))
    {
    }

    public PluginFormFieldOption(string value, PluginText label)
    {
        ArgumentNullException.ThrowIfNull(value);
        ArgumentNullException.ThrowIfNull(label);

        Value = value;
        Label = label;
    }

    public PluginText Label { get; }

    public string Value { get; }
}
