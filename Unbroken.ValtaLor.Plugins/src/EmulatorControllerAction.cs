/*
 * Marked obsolete. Describes an emulator action by identifier and display label. Both are
 * required, and ToString returns the label.
 */
using System;

namespace Unbroken.ValtaLor.Plugins;

[Obsolete("This generic emulator action contract is no longer consumed. Import actions use IEmulatorImportActionCapability.")]
public class EmulatorControllerAction
{
    public string Description { get; }

    public string Identifier { get; }

    public string Label { get; }

    public EmulatorControllerAction(string identifier, string label, string description = null)
    {
        // A null identifier or label throws ArgumentNullException at once, so every built instance
        // has both values; a null description is allowed.
        Identifier = identifier ?? throw new System.ArgumentNullException(nameof(identifier));
        Label = label ?? throw new System.ArgumentNullException(nameof(label));
        Description = description;
    }

    public override string ToString()
    {
        return Label;
    }
}
