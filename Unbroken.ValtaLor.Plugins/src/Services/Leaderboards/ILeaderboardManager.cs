/*
 * Handles leaderboard queries. GetSourcesAsync lists sources, and GetAsync takes one source id and
 * a LeaderboardRequest and returns entries wrapped in PluginServiceResult. Both methods take a
 * CancellationToken.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unbroken.ValtaLor.Plugins.Capabilities.Leaderboards;

namespace Unbroken.ValtaLor.Plugins.Services.Leaderboards;

public interface ILeaderboardManager
{
    Task<IReadOnlyList<PluginSourceInfo>> GetSourcesAsync(CancellationToken cancellationToken);
    Task<PluginServiceResult<IReadOnlyList<LeaderboardEntry>>> GetAsync(
        string sourceId,
        LeaderboardRequest request,
        CancellationToken cancellationToken);
}
