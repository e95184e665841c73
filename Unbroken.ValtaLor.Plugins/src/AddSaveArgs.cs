/*
 * Input for adding a save: the save itself plus a callback returning bool about overwriting.
 */
using System;
using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins;

public class AddSaveArgs
{
    public GameSaveBase SaveToAdd { get; set; }

    public Func<bool> ShouldOverwriteFunc { get; set; }
}
