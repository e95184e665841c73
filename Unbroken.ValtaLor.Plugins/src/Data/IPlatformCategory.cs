/*
 * Describes a platform category. It has a read-only Name, settable notes, video and sort strings,
 * image path getters, and the same HasGames, GetGameCount and GetAllGames overload pairs that
 * IPlatform uses.
 */
using System.Collections.Generic;

namespace Unbroken.ValtaLor.Plugins.Data;

public interface IPlatformCategory
{
    /// <summary>
    /// Name has no setter, while NestedName, Notes, VideoPath and SortTitle do.
    /// </summary>
    string Name { get; }
    string NestedName { get; set; }
    string Notes { get; set; }
    string VideoPath { get; set; }
    string SortTitle { get; set; }
    string GetNewPlatformVideoPath(string url);
    IGame[] GetAllGames(bool includeHidden, bool includeBroken);
    /// <summary>
    /// The long overload adds five exclude flags to includeHidden and includeBroken, and all seven
    /// must be passed.
    /// </summary>
    IGame[] GetAllGames(bool includeHidden, bool includeBroken, bool excludeGamesMissingVideos, bool excludeGamesMissingBoxFrontImage,
        bool excludeGamesMissingScreenshotImage, bool excludeGamesMissingClearLogoImage, bool excludeGamesMissingBackgroundImage);
    string BannerImagePath { get; }
    string DeviceImagePath { get; }
    string ClearLogoImagePath { get; }
    string BackgroundImagePath { get; }
    string SortTitleOrTitle { get; }
    bool HideInBigBox { get; }
    string GetNewPlatformLogoPath(string url);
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
    /// Children come back as IPlatform even though this is a category.
    /// </summary>
    IList<IPlatform> GetChildren();
}
