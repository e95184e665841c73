/*
 * Exposes a plugin source's leaderboard entries, identified by LeaderboardSourceId and fetched
 * asynchronously for a given request.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unbroken.ValtaLor.Plugins.Components;

namespace Unbroken.ValtaLor.Plugins.Capabilities.Leaderboards;

public interface ILeaderboardCapability : IPluginComponentMetadata
{
    string LeaderboardSourceId { get; }
    Task<IReadOnlyList<LeaderboardEntry>> GetLeaderboardAsync(LeaderboardRequest request, CancellationToken cancellationToken);
}
