using System;
using System.Threading;
using System.Threading.Tasks;
using Unbroken.ValtaLor.Plugins.Models.Actions;
using Unbroken.ValtaLor.Plugins.Models.Items;

namespace Unbroken.ValtaLor.Plugins.Components.Storefronts;

/// <summary>
/// Identifies a plugin-owned storefront.
/// </summary>
public interface IStorefrontItem
{
    StorefrontItemInfo Storefront { get; }
}

/// <summary>
/// Reports the state of a storefront client.
/// </summary>
public interface IStorefrontClientStateCapability
{
    Task<StorefrontClientState> GetClientStateAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Reports the runtime state of a storefront client and prepares its start.
/// </summary>
public interface IStorefrontClientRuntimeCapability : IStorefrontClientStateCapability
{
    /// <summary>
    /// Extends the client state capability, so an implementation also reports installation state.
    /// </summary>
    Task<StorefrontClientRuntimeState> GetClientRuntimeStateAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Returns a plan rather than starting the client, so the caller decides when to run it.
    /// </summary>
    Task<ActionPlan> PrepareClientStartAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Resolves a storefront game ID from an application path.
/// </summary>
public interface IStorefrontGameIdentityResolutionCapability
{
    /// <summary>
    /// Follows the Try pattern: false means the path is not this storefront's, and gameId is then
    /// not to be used.
    /// </summary>
    bool TryResolveGameId(string applicationPath, out string gameId);
}

/// <summary>
/// Supplies the store page of a storefront game.
/// </summary>
public interface IStorefrontGameStorePageCapability
{
    Uri GetStorePageUri(string gameId);
}

/// <summary>
/// Converts legacy storefront game data.
/// </summary>
public interface IStorefrontLegacyDataCompatibilityCapability
{
    /// <summary>
    /// Import and export convert in opposite directions for the same game context.
    /// </summary>
    ProviderItemData ImportLegacyGameData(ProviderItemContext game, StorefrontLegacyData legacyGame);

    StorefrontLegacyData ExportLegacyGameData(ProviderItemContext game);
}

/// <summary>
/// Presentation of a storefront.
/// </summary>
public interface IStorefrontPresentationCapability
{
    StorefrontPresentation Presentation { get; }
}
