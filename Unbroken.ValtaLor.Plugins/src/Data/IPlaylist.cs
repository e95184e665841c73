/*
 * Describes a playlist. It has a read-only PlaylistId and Name, settable display and sort strings,
 * and two flags. Its members come in two kinds: filter rules and explicit game entries. Each kind
 * is managed through a Get all, Add new and TryRemove trio. Game queries reuse the HasGames and
 * GetGameCount overload pairs from IPlatform.
 */
using System.Collections.Generic;

namespace Unbroken.ValtaLor.Plugins.Data;

public interface IPlaylist
{
    /// <summary>
    /// PlaylistId and Name have no setters, while NestedName and SortTitle do.
    /// </summary>
    string PlaylistId { get; }
    string Name { get; }
    string NestedName { get; set; }
    string SortBy { get; set; }
    string Notes { get; set; }
    string VideoPath { get; set; }
    string ImageType { get; set; }
    string Category { get; set; }
    string LastGameId { get; set; }
    string BigBoxView { get; set; }
    string BigBoxTheme { get; set; }
    bool IncludeWithPlatforms { get; set; }
    bool AutoPopulate { get; set; }
    string SortTitle { get; set; }
    /// <summary>
    /// Unlike IPlatform, this takes a single sort flag and no include or exclude flags.
    /// </summary>
    IGame[] GetAllGames(bool sort);
    /// <summary>
    /// Returns void, so the caller gets no count or confirmation back.
    /// </summary>
    void ClearGames();

    string BannerImagePath { get; }
    string DeviceImagePath { get; }
    string ClearLogoImagePath { get; }
    string BackgroundImagePath { get; }
    string DefaultBoxImagePath { get; }
    string Default3DBoxImagePath { get; }
    string DefaultCartImagePath { get; }
    string Default3DCartImagePath { get; }
    string SortTitleOrTitle { get; }
    bool HideInBigBox { get; }
    string PlatformCategoryClearLogoImagePath { get; }
    string GetNewPlatformLogoPath(string url);
    string GetNewPlatformVideoPath(string url);
    /// <summary>
    /// Both flags default to true, so a bare call passes true for each.
    /// </summary>
    string GetPlatformVideoPath(bool fallBackToGameVideos = true, bool allowThemePath = true);

    bool HasGames(bool includeHidden, bool includeBroken);
    bool HasGames(bool includeHidden, bool includeBroken, bool excludeGamesMissingVideos,
        bool excludeGamesMissingBoxFrontImage, bool excludeGamesMissingScreenshotImage, bool excludeGamesMissingClearLogoImage,
        bool excludeGamesMissingBackgroundImage);

    int GetGameCount(bool includeHidden, bool includeBroken);
    int GetGameCount(bool includeHidden, bool includeBroken, bool excludeGamesMissingVideos, bool excludeGamesMissingBoxFrontImage,
        bool excludeGamesMissingScreenshotImage, bool excludeGamesMissingClearLogoImage, bool excludeGamesMissingBackgroundImage);

    /// <summary>
    /// Each filter and game entry carries this playlist's PlaylistId as a read-only value.
    /// </summary>
    IPlaylistFilter[] GetAllPlaylistFilters();
    IPlaylistFilter AddNewPlaylistFilter();
    bool TryRemovePlaylistFilter(IPlaylistFilter playlistFilter);
    IPlaylistGame[] GetAllPlaylistGames();
    IPlaylistGame AddNewPlaylistGame();
    bool TryRemovePlaylistGame(IPlaylistGame playlistGame);
    /// <summary>
    /// Children are typed as IPlatform, like on IPlatform and IPlatformCategory.
    /// </summary>
    IList<IPlatform> GetChildren();
}
