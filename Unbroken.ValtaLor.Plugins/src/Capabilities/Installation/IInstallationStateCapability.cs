using System.Threading;
using System.Threading.Tasks;
using Unbroken.ValtaLor.Plugins.Models.Actions;

namespace Unbroken.ValtaLor.Plugins.Capabilities.Installation;

/// <summary>
/// Reports trustworthy installation evidence owned by a plugin.
/// </summary>
public interface IInstallationStateCapability
{
    /// <summary>
    /// A snapshot, so it reflects installation at the time of the call.
    /// </summary>
    Task<InstallationSnapshot> GetInstallationStateAsync(
        InstallationStateRequest request,
        CancellationToken cancellationToken);
}
