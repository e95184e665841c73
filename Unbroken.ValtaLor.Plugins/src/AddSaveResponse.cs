/*
 * Result of adding a save: the string constructor records a failure with that message, and the
 * save constructor records success and keeps the added save.
 */
using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins;

public class AddSaveResponse : PluginResponse
{
    public GameSaveBase SaveAdded { get; set; }

    public AddSaveResponse(string err) : base(false, err)
    {
    }

    public AddSaveResponse(GameSaveBase newSave) : base(true)
    {
        SaveAdded = newSave;
    }
}
