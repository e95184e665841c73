using System.Threading;
using System.Threading.Tasks;

namespace Unbroken.ValtaLor.Plugins.Capabilities.Installation;

/// <summary>
/// Prepares a plugin-owned removal plan.
/// </summary>
public interface IRemovalCapability
{
    /// <summary>
    /// Returns a plan and does not remove anything itself.
    /// </summary>
    Task<RemovalPlan> PrepareRemovalAsync(RemovalRequest request, CancellationToken cancellationToken);
}
