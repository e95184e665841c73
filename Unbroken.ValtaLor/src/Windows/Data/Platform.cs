/*
 * A platform record: its exported details and media folder columns, plus queries over the rest of
 * the library through Root.DataManager. Games, folders and child platforms are linked to this
 * platform by Name, so changing Name without updating them detaches them. With no data manager,
 * every query returns false, zero or an empty collection. All the game queries go through one
 * GetAllGames overload, which hands the matching games to DataManager.FilterGames.
 */
using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.SourceGenerators;

namespace Unbroken.ValtaLor.Windows.Data;

/// <summary>
/// A platform of the library: its details, media folders and the games whose Platform is its
/// Name. Image paths are left to the desktop app (README).
/// </summary>
[DataItem]
public partial class Platform : PlatformBase, IPlatform
{
    [DataTableExport] public string NestedName { get; set; } = string.Empty;
    [DataTableExport] public DateTime? ReleaseDate { get; set; }
    [DataTableExport] public string Developer { get; set; } = string.Empty;
    [DataTableExport] public string Manufacturer { get; set; } = string.Empty;
    [DataTableExport] public string Cpu { get; set; } = string.Empty;
    [DataTableExport] public string Memory { get; set; } = string.Empty;
    [DataTableExport] public string Graphics { get; set; } = string.Empty;
    [DataTableExport] public string Sound { get; set; } = string.Empty;
    [DataTableExport] public string Display { get; set; } = string.Empty;
    [DataTableExport] public string Media { get; set; } = string.Empty;
    [DataTableExport] public string MaxControllers { get; set; } = string.Empty;
    [DataTableExport] public string Folder { get; set; } = string.Empty;
    [DataTableExport] public string Notes { get; set; } = string.Empty;
    [DataTableExport] public string VideosFolder { get; set; } = string.Empty;
    [DataTableExport] public string FrontImagesFolder { get; set; } = string.Empty;
    [DataTableExport] public string BackImagesFolder { get; set; } = string.Empty;
    [DataTableExport] public string ClearLogoImagesFolder { get; set; } = string.Empty;
    [DataTableExport] public string FanartImagesFolder { get; set; } = string.Empty;
    [DataTableExport] public string ScreenshotImagesFolder { get; set; } = string.Empty;
    [DataTableExport] public string BannerImagesFolder { get; set; } = string.Empty;
    [DataTableExport] public string SteamBannerImagesFolder { get; set; } = string.Empty;
    [DataTableExport] public string ManualsFolder { get; set; } = string.Empty;
    [DataTableExport] public string MusicFolder { get; set; } = string.Empty;
    [DataTableExport] public string ScrapeAs { get; set; } = string.Empty;
    [DataTableExport] public string VideoPath { get; set; } = string.Empty;
    [DataTableExport] public string ImageType { get; set; } = string.Empty;
    [DataTableExport] public string SortTitle { get; set; } = string.Empty;
    [DataTableExport] public string Category { get; set; } = string.Empty;
    /// <summary>
    /// Exported under the column name LastGameID.
    /// </summary>
    [DataTableExport("LastGameID")] public string LastGameId { get; set; } = string.Empty;
    [DataTableExport] public string BigBoxView { get; set; } = string.Empty;
    [DataTableExport] public string BigBoxTheme { get; set; } = string.Empty;
    [DataTableExport] public bool HideInBigBox { get; set; }

    /// <summary>
    /// These image paths are null, not empty, so callers need to check before using them.
    /// </summary>
    public string BannerImagePath => null!;
    public string DeviceImagePath => null!;
    public string ClearLogoImagePath => null!;
    public string BackgroundImagePath => null!;
    public string DefaultBoxImagePath => null!;
    public string Default3DBoxImagePath => null!;
    public string DefaultCartImagePath => null!;
    public string Default3DCartImagePath => null!;
    public string PlatformCategoryClearLogoImagePath => null!;
    /// <summary>
    /// A blank or whitespace-only SortTitle falls back to Name.
    /// </summary>
    public string SortTitleOrTitle => string.IsNullOrWhiteSpace(SortTitle) ? Name : SortTitle;

    /// <summary>
    /// True when some emulator of the library has settings for this platform.
    /// </summary>
    public bool IsEmulated => Root.DataManager?.Emulators.Values.Any(e => e.Platforms.Any(p => string.Equals(p.Platform, Name, StringComparison.OrdinalIgnoreCase))) ?? false;

    /// <summary>
    /// Folders are matched with exact, case-sensitive ==, whereas IsEmulated ignores case, so a
    /// folder whose Platform differs only in case is left out here.
    /// </summary>
    public IPlatformFolder[] GetAllPlatformFolders() => Root.DataManager?.PlatformFolders.Where(f => f.Platform == Name).ToArray() ?? Array.Empty<IPlatformFolder>();

    /// <summary>
    /// The library stores no platform documents; they are the desktop app's (README).
    /// </summary>
    public IPlatformDocument[] GetAllPlatformDocuments() => Array.Empty<IPlatformDocument>();

    /// <summary>
    /// Returns the first folder whose MediaType equals imageType exactly, or null when there is
    /// none.
    /// </summary>
    public IPlatformFolder? GetPlatformFolderByImageType(string imageType) => GetAllPlatformFolders().FirstOrDefault(f => f.MediaType == imageType);

    public string GetNewPlatformLogoPath(string url) => null!;
    public string GetNewPlatformVideoPath(string url) => null!;
    public string GetPlatformVideoPath(bool fallBackToGameVideos = true, bool allowThemePath = true) => VideoPath;

    /// <summary>
    /// HasGames and GetGameCount build the full filtered array and take its length, so every call
    /// goes through all of the library's games.
    /// </summary>
    public bool HasGames(bool includeHidden, bool includeBroken) => GetAllGames(includeHidden, includeBroken).Length > 0;

    public bool HasGames(bool includeHidden, bool includeBroken, bool excludeGamesMissingVideos, bool excludeGamesMissingBoxFrontImage,
        bool excludeGamesMissingScreenshotImage, bool excludeGamesMissingClearLogoImage, bool excludeGamesMissingBackgroundImage)
        => GetAllGames(includeHidden, includeBroken, excludeGamesMissingVideos, excludeGamesMissingBoxFrontImage,
            excludeGamesMissingScreenshotImage, excludeGamesMissingClearLogoImage, excludeGamesMissingBackgroundImage).Length > 0;

    public int GetGameCount(bool includeHidden, bool includeBroken) => GetAllGames(includeHidden, includeBroken).Length;

    public int GetGameCount(bool includeHidden, bool includeBroken, bool excludeGamesMissingVideos, bool excludeGamesMissingBoxFrontImage,
        bool excludeGamesMissingScreenshotImage, bool excludeGamesMissingClearLogoImage, bool excludeGamesMissingBackgroundImage)
        => GetAllGames(includeHidden, includeBroken, excludeGamesMissingVideos, excludeGamesMissingBoxFrontImage,
            excludeGamesMissingScreenshotImage, excludeGamesMissingClearLogoImage, excludeGamesMissingBackgroundImage).Length;

    /// <summary>
    /// Passes false for all five exclusions, so missing videos or images never remove a game from
    /// this overload's result.
    /// </summary>
    public IGame[] GetAllGames(bool includeHidden, bool includeBroken) => GetAllGames(includeHidden, includeBroken, false, false, false, false, false);

    /// <summary>
    /// Games are chosen by an exact match of their Platform against Name; hidden, broken and
    /// missing-media filtering is then left to DataManager.FilterGames.
    /// </summary>
    public IGame[] GetAllGames(bool includeHidden, bool includeBroken, bool excludeGamesMissingVideos, bool excludeGamesMissingBoxFrontImage,
        bool excludeGamesMissingScreenshotImage, bool excludeGamesMissingClearLogoImage, bool excludeGamesMissingBackgroundImage)
        => DataManager.FilterGames(Root.DataManager?.Games.Values.Where(g => g.Platform == Name) ?? Enumerable.Empty<Game>(),
            includeHidden, includeBroken, excludeGamesMissingVideos, excludeGamesMissingBoxFrontImage,
            excludeGamesMissingScreenshotImage, excludeGamesMissingClearLogoImage, excludeGamesMissingBackgroundImage);

    /// <summary>
    /// Child platforms are those whose ParentPlatformName equals this Name; without a data manager
    /// a new empty list is returned.
    /// </summary>
    public IList<IPlatform> GetChildren() => Root.DataManager?.GetChildren(p => p.ParentPlatformName == Name) ?? new List<IPlatform>();
}
