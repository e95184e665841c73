/*
 * Builds a playlist's game list from two sources: its PlaylistGame entries, resolved to games and
 * taken in ManualOrder, and, when AutoPopulate is set, every library game that passes all filters.
 * The Games and Filters lists own the entries and filters. The Add methods stamp each new record
 * with this PlaylistId so that DataManager can reattach it on reload, and the Remove methods
 * accept only this module's own record types. Counts and HasGames run DataManager.FilterGames over
 * the unsorted list, which removes duplicates and applies the hidden, broken and media flags.
 */
using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.SourceGenerators;

namespace Unbroken.ValtaLor.Windows.Data;

/// <summary>
/// A playlist: the games listed in it and, when AutoPopulate is set, every library game that
/// matches all its filters. Media paths are left to the desktop app (README).
/// </summary>
[DataItem]
public partial class Playlist : DataItem, IPlaylist
{
    /// <summary>
    /// Each new playlist gets a fresh GUID string. Its PlaylistGame and PlaylistFilter records, and
    /// Parent records through ParentPlaylistId, refer to the playlist by this value.
    /// </summary>
    [DataTableExport("PlaylistID")] public string PlaylistId { get; set; } = Guid.NewGuid().ToString();
    [DataTableExport] public string Name { get; set; } = string.Empty;
    [DataTableExport] public string NestedName { get; set; } = string.Empty;
    [DataTableExport] public string SortBy { get; set; } = string.Empty;
    [DataTableExport] public string Notes { get; set; } = string.Empty;
    [DataTableExport] public string VideoPath { get; set; } = string.Empty;
    [DataTableExport] public string ImageType { get; set; } = string.Empty;
    [DataTableExport] public string Category { get; set; } = string.Empty;
    [DataTableExport("LastGameID")] public string LastGameId { get; set; } = string.Empty;
    [DataTableExport] public string BigBoxView { get; set; } = string.Empty;
    [DataTableExport] public string BigBoxTheme { get; set; } = string.Empty;
    [DataTableExport] public bool IncludeWithPlatforms { get; set; }
    [DataTableExport] public bool AutoPopulate { get; set; }
    [DataTableExport] public string SortTitle { get; set; } = string.Empty;
    [DataTableExport] public bool HideInBigBox { get; set; }

    /// <summary>
    /// Only getters are exposed, so the lists themselves are never replaced. DataManager fills them
    /// while reloading and writes their contents on save.
    /// </summary>
    public List<PlaylistGame> Games { get; } = new List<PlaylistGame>();
    public List<PlaylistFilter> Filters { get; } = new List<PlaylistFilter>();

    public string BannerImagePath => null!;
    public string DeviceImagePath => null!;
    public string ClearLogoImagePath => null!;
    public string BackgroundImagePath => null!;
    public string DefaultBoxImagePath => null!;
    public string Default3DBoxImagePath => null!;
    public string DefaultCartImagePath => null!;
    public string Default3DCartImagePath => null!;
    public string PlatformCategoryClearLogoImagePath => null!;
    public string SortTitleOrTitle => string.IsNullOrWhiteSpace(SortTitle) ? Name : SortTitle;

    public string GetNewPlatformLogoPath(string url) => null!;
    public string GetNewPlatformVideoPath(string url) => null!;
    public string GetPlatformVideoPath(bool fallBackToGameVideos = true, bool allowThemePath = true) => VideoPath;

    /// <summary>
    /// Listed games in their manual order, then the filters' matches; sort orders all by title.
    /// </summary>
    public IGame[] GetAllGames(bool sort)
    {
        // Entries whose GetActualGame yields null are dropped. OrderBy is stable, so entries with
        // equal ManualOrder keep their list order.
        var games = Games.OrderBy(g => g.ManualOrder).Select(g => g.GetActualGame()).Where(g => g is not null).ToList();
        // Filters combine with AND. An auto-populated playlist with no filters adds nothing here,
        // rather than the whole library.
        if (AutoPopulate && Filters.Count > 0 && Root.DataManager is not null)
        {
            // Games already listed are skipped so each listed game keeps its manual position; e.g.
            // listed [B, A] plus matches {A, C} gives [B, A, C].
            games.AddRange(Root.DataManager.Games.Values.Where(g => !games.Contains(g) && Filters.All(f => f.GetMatches(g))));
        }

        // Sorting compares SortTitleOrTitle in the current culture, ignoring case. Unsorted, the
        // listed-then-matched order is kept.
        return (sort ? games.OrderBy(g => g.SortTitleOrTitle, StringComparer.CurrentCultureIgnoreCase) : games.AsEnumerable()).ToArray();
    }

    public void ClearGames() => Games.Clear();

    public bool HasGames(bool includeHidden, bool includeBroken) => GetGameCount(includeHidden, includeBroken) > 0;

    public bool HasGames(bool includeHidden, bool includeBroken, bool excludeGamesMissingVideos, bool excludeGamesMissingBoxFrontImage,
        bool excludeGamesMissingScreenshotImage, bool excludeGamesMissingClearLogoImage, bool excludeGamesMissingBackgroundImage)
        => GetGameCount(includeHidden, includeBroken, excludeGamesMissingVideos, excludeGamesMissingBoxFrontImage,
            excludeGamesMissingScreenshotImage, excludeGamesMissingClearLogoImage, excludeGamesMissingBackgroundImage) > 0;

    public int GetGameCount(bool includeHidden, bool includeBroken) => GetGameCount(includeHidden, includeBroken, false, false, false, false, false);

    /// <summary>
    /// Counting uses the unsorted list because order does not matter. A game listed twice is
    /// counted once, since FilterGames applies Distinct.
    /// </summary>
    public int GetGameCount(bool includeHidden, bool includeBroken, bool excludeGamesMissingVideos, bool excludeGamesMissingBoxFrontImage,
        bool excludeGamesMissingScreenshotImage, bool excludeGamesMissingClearLogoImage, bool excludeGamesMissingBackgroundImage)
        => DataManager.FilterGames(GetAllGames(false), includeHidden, includeBroken, excludeGamesMissingVideos, excludeGamesMissingBoxFrontImage,
            excludeGamesMissingScreenshotImage, excludeGamesMissingClearLogoImage, excludeGamesMissingBackgroundImage).Length;

    public IPlaylistFilter[] GetAllPlaylistFilters() => Filters.ToArray();

    public IPlaylistFilter AddNewPlaylistFilter()
    {
        var filter = new PlaylistFilter { PlaylistId = PlaylistId };
        Filters.Add(filter);
        return filter;
    }

    /// <summary>
    /// Only instances of this module's PlaylistFilter can be removed; any other implementation
    /// gives false.
    /// </summary>
    public bool TryRemovePlaylistFilter(IPlaylistFilter playlistFilter) => playlistFilter is PlaylistFilter filter && Filters.Remove(filter);

    public IPlaylistGame[] GetAllPlaylistGames() => Games.ToArray();

    public IPlaylistGame AddNewPlaylistGame()
    {
        // ManualOrder starts at the current count, so the new entry sorts last; e.g. with 3
        // entries it gets order 3. After a removal the count can equal an existing order, and the
        // stable sort then keeps list order.
        var game = new PlaylistGame { PlaylistId = PlaylistId, ManualOrder = Games.Count };
        Games.Add(game);
        return game;
    }

    /// <summary>
    /// As with filters, any other IPlaylistGame implementation gives false.
    /// </summary>
    public bool TryRemovePlaylistGame(IPlaylistGame playlistGame) => playlistGame is PlaylistGame game && Games.Remove(game);

    /// <summary>
    /// Platforms placed under this playlist by Parent records whose ParentPlaylistId equals this
    /// PlaylistId.
    /// </summary>
    public IList<IPlatform> GetChildren() => Root.DataManager?.GetChildren(p => p.ParentPlaylistId == PlaylistId) ?? new List<IPlatform>();
}
