namespace Unbroken.ValtaLor.Plugins.Data;

/// <summary>
/// Kind of filter active in the host.
/// </summary>
public enum FilterType
{
    /// <summary>
    /// Genre is zero and None is last, so an unset FilterType reads as Genre, not None.
    /// </summary>
    Genre,
    PlatformOrCategoryOrPlaylist,
    Developer,
    Publisher,
    Rating,
    PlayMode,
    Region,
    Series,
    Status,
    Source,
    MaxPlayers,
    RecentlyPlayed,
    Favorites,
    Local,
    Cloud,
    None
}
