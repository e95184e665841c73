/*
 * Playlist whose contents are an explicit, settable collection of items.
 */
using System.Collections.Generic;

namespace Unbroken.ValtaLor.Plugins;

public class ManualPlaylist : PlaylistBase
{
    public IReadOnlyCollection<PlaylistItem> Items { get; set; }
}
