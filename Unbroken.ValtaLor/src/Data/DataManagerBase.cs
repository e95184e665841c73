using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Unbroken.ValtaLor.Data;

/// <summary>
/// The library's data manager as the core sees it: its games by id, and the ids of games whose
/// records changed.
/// </summary>
public abstract class DataManagerBase
{
    protected static readonly ConcurrentDictionary<string, bool> ChangedGameIds = new ConcurrentDictionary<string, bool>();

    public static DataManagerBase Instance { get; set; }

    public abstract IReadOnlyDictionary<string, GameBase> Games { get; }

    /// <summary>
    /// A null id, as from a record whose game id is not set yet, marks nothing.
    /// </summary>
    public static void MarkGamePlatformChanged(string gameId)
    {
        if (gameId != null)
        {
            ChangedGameIds[gameId] = true;
        }
    }
}
