using Unbroken.ValtaLor.Plugins.Models.Diagnostics;
using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Components.GameData;

/// <summary>
/// Media available for one game, returned by a media provider.
/// </summary>
public sealed class GameMediaCatalog
{
    /// <summary>
    /// Creates a catalog for one game.
    /// </summary>
    /// <param name="gameId">ValtaLor game ID.</param>
    /// <param name="media">Available media for the game.</param>
    /// <param name="isComplete">Indicates whether the provider processed all matching media.</param>
    public GameMediaCatalog(string gameId, IReadOnlyCollection<GameMedia> media, bool isComplete = true)
    {
        // Game IDs use the long maximum length from GameDataContractGuard, not the 1,024-character
        // limit for other IDs.
        GameDataContractGuard.GameId(gameId, nameof(gameId));
        GameId = gameId;
        // An empty media list is valid; a null list or a null element throws.
        Media = GameDataContractGuard.Copy(media, nameof(media));
        IsComplete = isComplete;
    }

    /// <summary>
    /// Gets the ValtaLor game ID.
    /// </summary>
    public string GameId { get; }

    /// <summary>
    /// Gets available media for the game.
    /// </summary>
    public IReadOnlyCollection<GameMedia> Media { get; }

    /// <summary>
    /// Gets a value indicating whether the provider processed every media item and provider detail for this game.
    /// </summary>
    public bool IsComplete { get; }
}
