/*
 * Save lookup result. Success is true only when a non-null collection of saves is given.
 */
using System.Collections.Generic;
using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins;

public class GetSavesResponse : PluginResponse
{
    public IReadOnlyCollection<GameSaveBase> FoundSaves { get; }

    public GetSavesResponse(string message = null) : base(false, message)
    {
    }

    public GetSavesResponse(IEnumerable<GameSaveBase> saves) : base(saves != null)
    {
        if (null == saves)
        {
            return;
        }
        // The saves are copied into a new list, so later changes to the caller's sequence don't
        // show here. A failed response leaves FoundSaves null.
        FoundSaves = new List<GameSaveBase>(saves);
    }
}
