using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.SourceGenerators;

namespace Unbroken.ValtaLor.Windows.Data;

/// <summary>
/// A game listed in a playlist, with what identifies it should its id no longer be in the library.
/// </summary>
[DataItem]
public partial class PlaylistGame : DataItem, IPlaylistGame
{
    [DataTableExport("PlaylistID")] public string PlaylistId { get; set; } = string.Empty;
    [DataTableExport("GameID")] public string GameId { get; set; } = string.Empty;
    [DataTableExport] public int? ValtaLorDbId { get; set; }
    [DataTableExport] public string GameTitle { get; set; } = string.Empty;
    [DataTableExport] public string GameFileName { get; set; } = string.Empty;
    [DataTableExport] public string GamePlatform { get; set; } = string.Empty;
    [DataTableExport] public int ManualOrder { get; set; }

    /// <summary>
    /// The library game with this id, or else the one with this title on this platform.
    /// </summary>
    public IGame GetActualGame()
    {
        var games = Root.DataManager?.Games;
        if (games is null)
        {
            return null!;
        }

        return games.TryGetValue(GameId, out var game)
            ? game
            : games.Values.FirstOrDefault(g => g.Title == GameTitle && g.Platform == GamePlatform)!;
    }
}
