/*
 * Playlist described by a settable collection of criteria rather than listed items.
 */
using System.Collections.Generic;

namespace Unbroken.ValtaLor.Plugins;

public class AutomaticPlaylist : PlaylistBase
{
    public IReadOnlyCollection<PlaylistCriteria> Criteria { get; set; }
}
