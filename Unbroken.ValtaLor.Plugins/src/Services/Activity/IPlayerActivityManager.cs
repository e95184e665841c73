/*
 * Gives async access to player activity. GetSourcesAsync lists sources, and GetAsync and
 * RefreshAsync take a source id and a PlayerActivityRequest and return a wrapped
 * PlayerActivityPage. Every method takes a CancellationToken.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unbroken.ValtaLor.Plugins.Capabilities.Activity;

namespace Unbroken.ValtaLor.Plugins.Services.Activity;

public interface IPlayerActivityManager
{
    Task<IReadOnlyList<PluginSourceInfo>> GetSourcesAsync(CancellationToken cancellationToken);
    Task<PluginServiceResult<PlayerActivityPage>> GetAsync(
        string sourceId,
        PlayerActivityRequest request,
        CancellationToken cancellationToken);
    /// <summary>
    /// Has the same parameters and result type as GetAsync, so callers can switch between them by
    /// method name alone.
    /// </summary>
    Task<PluginServiceResult<PlayerActivityPage>> RefreshAsync(
        string sourceId,
        PlayerActivityRequest request,
        CancellationToken cancellationToken);
}
