/*
 * Gives async access to achievements. GetSourcesAsync lists sources, then cached or refreshed
 * snapshots are read either for an IGame across sources or for one source id and game id pair.
 * Every method takes a CancellationToken.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.Plugins.Components.Achievements;

namespace Unbroken.ValtaLor.Plugins.Services.Achievements;

public interface IAchievementManager
{
    Task<IReadOnlyList<AchievementSourceInfo>> GetSourcesAsync(CancellationToken cancellationToken);
    Task<IReadOnlyList<AchievementGameSnapshot>> GetCachedAsync(IGame game, CancellationToken cancellationToken);
    Task<IReadOnlyList<AchievementGameSnapshot>> RefreshAsync(IGame game, CancellationToken cancellationToken);
    /// <summary>
    /// The per-source overloads return a nullable snapshot, while the IGame overloads return a
    /// list.
    /// </summary>
    Task<AchievementGameSnapshot?> GetCachedAsync(
        string sourceId,
        string gameId,
        CancellationToken cancellationToken);
    Task<AchievementGameSnapshot?> RefreshAsync(
        string sourceId,
        string gameId,
        CancellationToken cancellationToken);
    /// <summary>
    /// Contexts and library progress come wrapped in PluginServiceResult, unlike the snapshot
    /// methods, which return bare values.
    /// </summary>
    Task<PluginServiceResult<IReadOnlyList<AchievementProgressContext>>> GetContextsAsync(
        string sourceId,
        CancellationToken cancellationToken);
    Task<PluginServiceResult<IReadOnlyList<AchievementProgress>>> GetLibraryProgressAsync(
        string sourceId,
        CancellationToken cancellationToken);
}
