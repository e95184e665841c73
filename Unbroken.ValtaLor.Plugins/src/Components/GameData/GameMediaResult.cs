namespace Unbroken.ValtaLor.Plugins.Components.GameData;

/// <summary>
/// Catalogs returned by a media provider.
/// </summary>
public sealed class GameMediaResult
{
    /// <summary>
    /// Creates a media result.
    /// </summary>
    /// <param name="catalogs">One catalog for each involved game. An incomplete result offers only the information it preserved.</param>
    /// <param name="isComplete">Indicates whether the provider processed every requested or cached game.</param>
    /// <param name="diagnostics">Diagnostics that explain skipped, failed, or otherwise incomplete work.</param>
    public GameMediaResult(
        IReadOnlyCollection<GameMediaCatalog> catalogs,
        bool isComplete = true,
        IReadOnlyCollection<GameDataDiagnostic>? diagnostics = null)
    {
        // The catalogs are copied without checks for duplicate GameId values, so one game may
        // appear in more than one catalog.
        Catalogs = GameDataContractGuard.Copy(catalogs, nameof(catalogs));
        IsComplete = isComplete;
        // A null diagnostics argument becomes an empty list, so Diagnostics is never null.
        Diagnostics = GameDataContractGuard.Copy(diagnostics ?? [], nameof(diagnostics));
    }

    /// <summary>
    /// Gets one catalog for each involved game.
    /// </summary>
    public IReadOnlyCollection<GameMediaCatalog> Catalogs { get; }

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
