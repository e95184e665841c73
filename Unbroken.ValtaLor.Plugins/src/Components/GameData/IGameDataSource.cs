using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unbroken.ValtaLor.Plugins.Capabilities.Configuration;
using Unbroken.ValtaLor.Plugins.Components.GameDiscovery;

namespace Unbroken.ValtaLor.Plugins.Components.GameData;

/// <summary>
/// Describes plugin-owned game data supplied to ValtaLor.
/// </summary>
public interface IGameDataSource : IPluginComponentMetadata
{
    /// <summary>
    /// Stable identity for this game-data capability instance.
    /// </summary>
    GameDataSourceDescriptor Source { get; }
}

/// <summary>
/// Supplies a source's platforms and game catalog pages.
/// </summary>
public interface IGameCatalogCapability
{
    Task<IReadOnlyList<GameCatalogPlatform>> GetPlatformsAsync(CancellationToken cancellationToken);

    Task<GameCatalogPage> GetGamesAsync(GameCatalogRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Supplies play-time records for a source game ID.
/// </summary>
public interface IGameCompletionTimeCapability
{
    Task<IReadOnlyList<GameCompletionTime>> GetCompletionTimesAsync(string gameId, CancellationToken cancellationToken);
}

/// <summary>
/// Prepares derived game data before ValtaLor exposes it.
/// </summary>
public interface IGameDataPreparationCapability
{
    /// <summary>
    /// Unlike its neighbours, this call is synchronous and takes no cancellation token.
    /// </summary>
    GameDataPreparation GetPreparation(GameDataPreparationRequest request);
}

/// <summary>
/// Supplies media for a source game.
/// </summary>
public interface IGameMediaCapability
{
    Task<GameMediaResult> GetMediaAsync(GameMediaRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Level of controller support reported for a game.
/// </summary>
public enum GameDataControllerSupportLevel
{
    /// <summary>
    /// Unknown is zero, so a default level claims no controller support.
    /// </summary>
    Unknown,
    Partial,
    Full,
    Required
}

/// <summary>
/// Metadata date precision. The zero default represents an unknown value.
/// </summary>
public enum MetadataDatePrecision : short
{
    /// <summary>
    /// Members run from coarsest to finest precision, so a larger value means a more precise date.
    /// </summary>
    Unknown,
    Year,
    Month,
    Day
}

/// <summary>
/// Video codec identifiers.
/// </summary>
public static class VideoCodecs
{
    /// <summary>
    /// Codecs are lowercase strings, not enum members, so comparisons follow string rules,
    /// including case.
    /// </summary>
    public const string Av1 = "av1";
    public const string H264 = "h264";
}
