using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unbroken.ValtaLor.Plugins.Components;
using Unbroken.ValtaLor.Plugins.Components.Achievements;
using Unbroken.ValtaLor.Plugins.Components.GameData;

namespace Unbroken.ValtaLor.Plugins.Capabilities.Activity;

/// <summary>
/// Supplies recent game-play activity for a plugin-owned player account.
/// </summary>
public interface IPlayerActivityCapability : IPluginComponentMetadata
{
    /// <summary>
    /// Source ID used by this component's BigBox source tabs.
    /// </summary>
    string ActivitySourceId { get; }
    /// <summary>
    /// Returns the connected account ID, or null.
    /// </summary>
    Task<string?> GetCurrentAccountIdAsync(CancellationToken cancellationToken);
    /// <summary>
    /// Returns recent game-play activity for the account.
    /// </summary>
    Task<IReadOnlyList<PlayerActivityGame>> GetRecentGamesAsync(
        string accountId,
        PlayerActivityRequest request,
        CancellationToken cancellationToken);
}
