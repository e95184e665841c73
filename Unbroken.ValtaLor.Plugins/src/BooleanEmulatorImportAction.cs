/*
 * Boolean import action whose current value starts at the fixed default and may be changed later.
 */
namespace Unbroken.ValtaLor.Plugins;

public sealed class BooleanEmulatorImportAction : EmulatorImportAction
{
    public bool DefaultValue { get; }

    public bool Value { get; set; }

    public BooleanEmulatorImportAction(string id, string label, bool defaultVal) : base(id, label)
    {
        DefaultValue = defaultVal;
        Value = defaultVal;
    }
}
