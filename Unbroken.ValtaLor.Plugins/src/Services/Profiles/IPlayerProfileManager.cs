/*
 * Declares plugin access to player profiles: list the available sources, then get or refresh one
 * source's profile by its id, with each result wrapped in PluginServiceResult.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unbroken.ValtaLor.Plugins.Capabilities.Profiles;

namespace Unbroken.ValtaLor.Plugins.Services.Profiles;

public interface IPlayerProfileManager
{
    Task<IReadOnlyList<PluginSourceInfo>> GetSourcesAsync(CancellationToken cancellationToken);
    Task<PluginServiceResult<PlayerProfile>> GetAsync(string sourceId, CancellationToken cancellationToken);
    Task<PluginServiceResult<PlayerProfile>> RefreshAsync(string sourceId, CancellationToken cancellationToken);
}
