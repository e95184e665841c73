using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unbroken.ValtaLor.Plugins.Components.GameData;

namespace Unbroken.ValtaLor.Plugins.Services.GameData;

/// <summary>
/// Retrieves and aggregates metadata, artwork, and completion times for games from
/// any game on external scraper plugins.
/// This is useful for populating new games and updating
/// existing libraries without depending on a concrete implementation or even a specific scraper being enabled.
/// </summary>
public interface IGameDataManager
{
    /// <summary>
    /// Each call below takes the id of a source from this list.
    /// </summary>
    Task<IReadOnlyList<GameDataSourceInfo>> GetSourcesAsync(CancellationToken cancellationToken);
    Task<PluginServiceResult<IReadOnlyList<GameCatalogPlatform>>> GetPlatformsAsync(
        string sourceId,
        CancellationToken cancellationToken);
    /// <summary>
    /// The catalog is read one page at a time through a request.
    /// </summary>
    Task<PluginServiceResult<GameCatalogPage>> GetCatalogPageAsync(
        string sourceId,
        GameCatalogRequest request,
        CancellationToken cancellationToken);
    Task<PluginServiceResult<GameMetadataResult>> GetMetadataAsync(
        string sourceId,
        GameMetadataRequest request,
        CancellationToken cancellationToken);
    Task<PluginServiceResult<GameMediaResult>> GetMediaAsync(
        string sourceId,
        GameMediaRequest request,
        CancellationToken cancellationToken);
    /// <summary>
    /// Completion times are looked up by the source's own game id.
    /// </summary>
    Task<PluginServiceResult<IReadOnlyList<GameCompletionTime>>> GetCompletionTimesAsync(
        string sourceId,
        string gameId,
        CancellationToken cancellationToken);
}
