/*
 * Names an installable emulator version. Identifier and label are required, and the label is also
 * what ToString returns.
 */
using System;

namespace Unbroken.ValtaLor.Plugins;

public class EmulatorControllerVersion
{
    public string Description { get; }

    public string Identifier { get; }

    /// <summary>
    /// EmulatorPlugin.IsUpdateAvailable compares this Label, ignoring case, with the installed
    /// version string, so it has to match that format.
    /// </summary>
    public string Label { get; }

    public EmulatorControllerVersion(string identifier, string label, string desc = null)
    {
        Identifier = identifier ?? throw new ArgumentNullException(nameof(identifier));
        Label = label ?? throw new ArgumentNullException(nameof(label));
        Description = desc;
    }

    public override string ToString()
    {
        return Label;
    }
}
