/*
 * Marked obsolete. Describes one configurable emulator option: its identifier, type, label,
 * optional description, current and default values, and allowed values.
 */
using System;
using System.Collections.Generic;

namespace Unbroken.ValtaLor.Plugins;

[Obsolete("This emulator option contract is no longer consumed and has no direct replacement.")]
public class EmulatorControllerOption
{
    public object CurrentValue { get; }

    public object DefaultValue { get; }

    public string Description { get; }

    public string Identifier { get; }

    public string Label { get; }

    public EmulatorControllerOptionTypes OptionType { get; }

    public IReadOnlyList<object> PossibleValues { get; }

    /// <summary>
    /// The current, default and possible values are untyped objects, so a consumer has to cast them
    /// according to OptionType.
    /// </summary>
    public EmulatorControllerOption(string identifier, EmulatorControllerOptionTypes type, string label, string description = null, object currentValue = null, object defaultValue = null, IEnumerable<object> possibleValues = null)
    {
        Identifier = identifier ?? throw new ArgumentNullException(nameof(identifier));
        OptionType = type;
        Label = label ?? throw new ArgumentNullException(nameof(label));
        Description = description;
        CurrentValue = currentValue;
        DefaultValue = defaultValue;
        // The possible values are copied into a new list, so later changes to the caller's
        // sequence don't show here. When null is passed, the list is empty rather than null.
        PossibleValues = possibleValues is not null
            ? new List<object>(possibleValues)
            : new List<object>();
    }

    public override string ToString()
    {
        return Label;
    }
}
