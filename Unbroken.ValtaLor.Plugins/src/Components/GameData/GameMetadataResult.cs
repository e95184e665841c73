using Unbroken.ValtaLor.Plugins.Models.Diagnostics;
using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Components.GameData;

/// <summary>
/// Metadata returned by a metadata provider.
/// </summary>
public sealed class GameMetadataResult
{
    /// <summary>
    /// Creates a metadata result.
    /// </summary>
    /// <param name="games">Metadata for each returned game. An incomplete result offers only the games it preserved.</param>
    /// <param name="isComplete">Indicates whether the provider processed every requested or cached game.</param>
    /// <param name="diagnostics">Diagnostics that explain skipped, failed, or otherwise incomplete work.</param>
    public GameMetadataResult(
        IReadOnlyCollection<GameMetadata> games,
        bool isComplete = true,
        IReadOnlyCollection<GameDataDiagnostic>? diagnostics = null)
    {
        // The collection is copied first so that the date check and the stored Games cover the
        // same set of games.
        Games = GameDataContractGuard.Copy(games, nameof(games));
        foreach (var game in Games)
        {
            // Each game's release date is checked against its precision here; one inconsistent
            // game makes the whole result throw.
            game.ValidateReleaseDate();
        }

        IsComplete = isComplete;
        // A null diagnostics argument becomes an empty list, so Diagnostics is never null.
        Diagnostics = GameDataContractGuard.Copy(diagnostics ?? [], nameof(diagnostics));
    }

    /// <summary>
    /// Gets metadata for each game returned by the provider.
    /// </summary>
    public IReadOnlyCollection<GameMetadata> Games { get; }

    /// <summary>
    /// Gets a value indicating whether the provider processed every requested or cached game.
    /// </summary>
    public bool IsComplete { get; }

    /// <summary>
    /// Gets diagnostics that the caller can present after a provided result or whole-call exception.
    /// </summary>
    public IReadOnlyCollection<GameDataDiagnostic> Diagnostics { get; }

    /// <summary>
    /// Gets the provider's suggested delay before retrying incomplete work.
    /// </summary>
    public GameDataRetry? Retry { get; init; }
}
