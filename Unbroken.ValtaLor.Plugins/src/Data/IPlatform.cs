/*
 * Describes one platform: read-only image paths and flags, settable metadata and media folder
 * strings, and query methods. HasGames, GetGameCount and GetAllGames each come in a short form
 * with two include flags and a long form with five extra exclude flags. GetChildren returns nested
 * items typed as IPlatform.
 */
using System;
using System.Collections.Generic;

namespace Unbroken.ValtaLor.Plugins.Data;

public interface IPlatform
{
    /// <summary>
    /// Image path members have getters only and cannot be set here.
    /// </summary>
    string BannerImagePath { get; }
    string DeviceImagePath { get; }
    string ClearLogoImagePath { get; }
    string BackgroundImagePath { get; }
    string DefaultBoxImagePath { get; }
    string Default3DBoxImagePath { get; }
    string DefaultCartImagePath { get; }
    string Default3DCartImagePath { get; }
    /// <summary>
    /// The explicit public is optional, because interface members are public by default.
    /// </summary>
    public string SortTitleOrTitle { get; }
    string PlatformCategoryClearLogoImagePath { get; }
    IPlatformFolder[] GetAllPlatformFolders();
    IPlatformDocument[] GetAllPlatformDocuments();
    /// <summary>
    /// The return type is nullable, so callers must handle null for an image type.
    /// </summary>
    IPlatformFolder? GetPlatformFolderByImageType(string imageType);

    bool IsEmulated { get; }
    bool HideInBigBox { get; }
    /// <summary>
    /// Name is read-only, while NestedName and SortTitle can be set.
    /// </summary>
    string Name { get; }
    string NestedName { get; set; }
    DateTime? ReleaseDate { get; set; }
    string Developer { get; set; }
    string Manufacturer { get; set; }
    string Cpu { get; set; }
    string Memory { get; set; }
    string Graphics { get; set; }
    string Sound { get; set; }
    string Display { get; set; }
    string Media { get; set; }
    /// <summary>
    /// Typed as string rather than int, so it holds free text.
    /// </summary>
    string MaxControllers { get; set; }
    string Folder { get; set; }
    string Notes { get; set; }
    string VideosFolder { get; set; }
    string FrontImagesFolder { get; set; }
    string BackImagesFolder { get; set; }
    string ClearLogoImagesFolder { get; set; }
    string FanartImagesFolder { get; set; }
    string ScreenshotImagesFolder { get; set; }
    string BannerImagesFolder { get; set; }
    string SteamBannerImagesFolder { get; set; }
    string ManualsFolder { get; set; }
    string MusicFolder { get; set; }
    string ScrapeAs { get; set; }
    string VideoPath { get; set; }
    string ImageType { get; set; }
    string SortTitle { get; set; }
    string Category { get; set; }
    string LastGameId { get; set; }
    string BigBoxView { get; set; }
    string BigBoxTheme { get; set; }

    string GetNewPlatformLogoPath(string url);
    string GetNewPlatformVideoPath(string url);
    /// <summary>
    /// Both flags default to true, so GetPlatformVideoPath() equals passing true and true. Pass
    /// false to narrow the result.
    /// </summary>
    string GetPlatformVideoPath(bool fallBackToGameVideos = true, bool allowThemePath = true);

    bool HasGames(bool includeHidden, bool includeBroken);
    /// <summary>
    /// Adds five exclude flags, one for games missing videos and one for each of four image kinds.
    /// All seven arguments are required.
    /// </summary>
    bool HasGames(bool includeHidden, bool includeBroken, bool excludeGamesMissingVideos,
        bool excludeGamesMissingBoxFrontImage, bool excludeGamesMissingScreenshotImage, bool excludeGamesMissingClearLogoImage,
        bool excludeGamesMissingBackgroundImage);

    int GetGameCount(bool includeHidden, bool includeBroken);
    int GetGameCount(bool includeHidden, bool includeBroken, bool excludeGamesMissingVideos, bool excludeGamesMissingBoxFrontImage,
        bool excludeGamesMissingScreenshotImage, bool excludeGamesMissingClearLogoImage, bool excludeGamesMissingBackgroundImage);

    IGame[] GetAllGames(bool includeHidden, bool includeBroken);
    IGame[] GetAllGames(bool includeHidden, bool includeBroken, bool excludeGamesMissingVideos, bool excludeGamesMissingBoxFrontImage,
        bool excludeGamesMissingScreenshotImage, bool excludeGamesMissingClearLogoImage, bool excludeGamesMissingBackgroundImage);
    /// <summary>
    /// Children are typed as IPlatform, matching GetRootPlatformsCategoriesPlaylists on
    /// IDataManager.
    /// </summary>
    IList<IPlatform> GetChildren();
}
