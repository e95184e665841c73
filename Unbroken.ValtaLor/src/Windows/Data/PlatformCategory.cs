/*
 * Gathers a category's games by following Parent records two ways: platforms whose parent category
 * is this one, through GetChildren, and nested categories whose Parent record names this one,
 * through recursion into their own GetAllGames. Every level collects hidden and broken games
 * unfiltered, and only the outermost call applies DataManager.FilterGames, which also drops games
 * reached by more than one path. HasGames and GetGameCount are built on the full gather, so each
 * call walks the whole subtree again. All lookups go through Root.DataManager, and without one the
 * category is empty.
 */
using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.SourceGenerators;

namespace Unbroken.ValtaLor.Windows.Data;

/// <summary>
/// A platform category. Its games are those of the platforms placed under it (Parent records),
/// directly or through nested categories. Media paths are left to the desktop app (README).
/// </summary>
[DataItem]
public partial class PlatformCategory : DataItem, IPlatformCategory
{
    [DataTableExport] public string Name { get; set; } = string.Empty;
    [DataTableExport] public string NestedName { get; set; } = string.Empty;
    [DataTableExport] public string Notes { get; set; } = string.Empty;
    [DataTableExport] public string VideoPath { get; set; } = string.Empty;
    [DataTableExport] public string SortTitle { get; set; } = string.Empty;
    [DataTableExport] public bool HideInBigBox { get; set; }

    public string BannerImagePath => null!;
    public string DeviceImagePath => null!;
    public string ClearLogoImagePath => null!;
    public string BackgroundImagePath => null!;
    /// <summary>
    /// Falls back to Name when SortTitle is null, empty or only whitespace; e.g. SortTitle "  "
    /// with Name "Arcade" gives "Arcade".
    /// </summary>
    public string SortTitleOrTitle => string.IsNullOrWhiteSpace(SortTitle) ? Name : SortTitle;

    public string GetNewPlatformLogoPath(string url) => null!;
    public string GetNewPlatformVideoPath(string url) => null!;
    /// <summary>
    /// Both flags are ignored: the stored VideoPath is returned as it is, even when it is empty.
    /// </summary>
    public string GetPlatformVideoPath(bool fallBackToGameVideos = true, bool allowThemePath = true) => VideoPath;

    /// <summary>
    /// The short form turns off all five media exclusions.
    /// </summary>
    public IGame[] GetAllGames(bool includeHidden, bool includeBroken) => GetAllGames(includeHidden, includeBroken, false, false, false, false, false);

    public IGame[] GetAllGames(bool includeHidden, bool includeBroken, bool excludeGamesMissingVideos, bool excludeGamesMissingBoxFrontImage,
        bool excludeGamesMissingScreenshotImage, bool excludeGamesMissingClearLogoImage, bool excludeGamesMissingBackgroundImage)
    {
        var manager = Root.DataManager;
        if (manager is null)
        {
            return Array.Empty<IGame>();
        }

        // A Parent record names a nested category when its PlatformCategoryName is set. Records
        // that only place a platform are skipped here and reached through GetChildren instead.
        // Names with no matching category, or a category not of this class, drop out through
        // OfType.
        var childCategories = manager.Parents.Where(p => p.ParentPlatformCategoryName == Name && !string.IsNullOrEmpty(p.PlatformCategoryName))
            .Select(p => manager.GetPlatformCategoryByName(p.PlatformCategoryName)).OfType<PlatformCategory>();
        // Child levels are asked for everything (true, true) so that hidden and broken filtering
        // happens once, here. The query stays lazy until FilterGames runs it.
        var games = GetChildren().SelectMany(p => p.GetAllGames(true, true))
            .Concat(childCategories.SelectMany(c => c.GetAllGames(true, true)));
        return DataManager.FilterGames(games, includeHidden, includeBroken, excludeGamesMissingVideos, excludeGamesMissingBoxFrontImage,
            excludeGamesMissingScreenshotImage, excludeGamesMissingClearLogoImage, excludeGamesMissingBackgroundImage);
    }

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
    /// Matches Parent records on the category's Name, so renaming a category leaves its platforms
    /// out until their Parent records carry the new name. Without a data manager this returns a new
    /// empty list.
    /// </summary>
    public IList<IPlatform> GetChildren() => Root.DataManager?.GetChildren(p => p.ParentPlatformCategoryName == Name) ?? new List<IPlatform>();
}
