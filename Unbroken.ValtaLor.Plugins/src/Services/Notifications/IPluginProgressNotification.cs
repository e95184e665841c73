using System.Threading;
using System.Threading.Tasks;

namespace Unbroken.ValtaLor.Plugins.Services.Notifications;

/// <summary>
/// Represents a plugin progress notification.
/// </summary>
public interface IPluginProgressNotification : IPluginNotification
{
    /// <summary>
    /// Gets a value indicating whether progress is still active.
    /// </summary>
    bool IsInProgress { get; }

    /// <summary>
    /// Updates the progress notification.
    /// </summary>
    /// <param name="request">The progress update request.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>A task that completes when the update has been applied.</returns>
    Task UpdateAsync(
        PluginProgressUpdateRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Marks the progress operation as complete.
    /// </summary>
    /// <param name="request">The final completion state.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>A task that completes when the completion state has been applied.</returns>
    Task CompleteAsync(
        PluginProgressCompletionRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Marks the progress operation as failed.
    /// </summary>
    /// <param name="request">The final failure state.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>A task that completes when the failure state has been applied.</returns>
    Task FailAsync(
        PluginProgressCompletionRequest request,
        CancellationToken cancellationToken);
}
