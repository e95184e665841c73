/*
 * Exposes player profiles from a plugin source: callers first get the connected account ID, which
 * may be null, then pass it to fetch that account's profile.
 */
using System.Threading;
using System.Threading.Tasks;
using Unbroken.ValtaLor.Plugins.Components;

namespace Unbroken.ValtaLor.Plugins.Capabilities.Profiles;

/// <summary>
/// Supplies player profiles for a plugin-owned account.
/// </summary>
public interface IPlayerProfileCapability : IPluginComponentMetadata
{
    string ProfileSourceId { get; }

    Task<string?> GetCurrentAccountIdAsync(CancellationToken cancellationToken);

    Task<PlayerProfile> GetProfileAsync(string accountId, CancellationToken cancellationToken);
}
