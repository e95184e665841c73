namespace Unbroken.ValtaLor.Plugins.Data;

/// <summary>
/// Holds a playlist entry: stored game id, database id, title, file name and platform, plus a
/// ManualOrder int. GetActualGame returns the IGame itself.
/// </summary>
public interface IPlaylistGame
{
    string PlaylistId { get; }
    string GameId { get; set; }
    int? ValtaLorDbId { get; set; }
    string GameTitle { get; set; }
    string GameFileName { get; set; }
    string GamePlatform { get; set; }
    int ManualOrder { get; set; }
    IGame GetActualGame();
}
