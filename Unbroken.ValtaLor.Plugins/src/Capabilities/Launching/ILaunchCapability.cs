using System.Threading;
using System.Threading.Tasks;
using Unbroken.ValtaLor.Plugins.Models.Actions;

namespace Unbroken.ValtaLor.Plugins.Capabilities.Launching;

/// <summary>
/// Prepares a launch action for the host to execute.
/// </summary>
public interface ILaunchCapability
{
    /// <summary>
    /// Preparation only: nothing runs until the host executes the returned action.
    /// </summary>
    Task<PreparedAction> PrepareLaunchAsync(ActionRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Reports evidence about a play session.
/// </summary>
public interface ISessionEvidenceCapability
{
    Task<SessionEvidence> GetSessionEvidenceAsync(SessionEvidenceRequest request, CancellationToken cancellationToken);
}
