using System.Threading;
using System.Threading.Tasks;
using Unbroken.ValtaLor.Plugins.Models.Actions;

namespace Unbroken.ValtaLor.Plugins.Capabilities.Installation;

/// <summary>
/// Prepares an uninstall action while leaving execution and user prompts to ValtaLor/Player.
/// </summary>
public interface IUninstallCapability
{
    /// <summary>
    /// Returns a PreparedAction built from an ActionRequest, unlike the removal plan.
    /// </summary>
    Task<PreparedAction> PrepareUninstallAsync(ActionRequest request, CancellationToken cancellationToken);
}
