using System.Threading;
using System.Threading.Tasks;
using Unbroken.ValtaLor.Plugins.Models.Actions;

namespace Unbroken.ValtaLor.Plugins.Capabilities.Installation;

/// <summary>
/// Prepares an install action for the host to execute.
/// </summary>
public interface IInstallCapability
{
    /// <summary>
    /// Uses the same ActionRequest type as launch and uninstall preparation.
    /// </summary>
    Task<PreparedAction> PrepareInstallAsync(ActionRequest request, CancellationToken cancellationToken);
}
