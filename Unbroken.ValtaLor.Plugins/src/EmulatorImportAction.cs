/*
 * Abstract base for import actions, holding an id and label fixed at construction.
 */
namespace Unbroken.ValtaLor.Plugins;

public abstract class EmulatorImportAction
{
    public string Id { get; }

    public string Label { get; }

    protected EmulatorImportAction(string id, string label)
    {
        Id = id;
        Label = label;
    }
}
