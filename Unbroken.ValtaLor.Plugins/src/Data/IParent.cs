/*
 * Links an item to its parent using name or id strings for a platform, playlist or category. Both
 * ends are also exposed as nullable IPlatform getters.
 */
namespace Unbroken.ValtaLor.Plugins.Data;

public interface IParent
{
    string PlatformName { get; set; }
    string PlaylistId { get; set; }
    string PlatformCategoryName { get; set; }
    string ParentPlatformName { get; set; }
    string ParentPlaylistId { get; set; }
    string ParentPlatformCategoryName { get; set; }

    /// <summary>
    /// Both getters may return null, so check before use.
    /// </summary>
    IPlatform? PlatformOrCategoryOrPlaylist { get; }
    IPlatform? ParentPlatformOrCategoryOrPlaylist { get; }

    string Id { get; }
}
