using System.Threading;
using System.Threading.Tasks;

namespace Unbroken.ValtaLor.Plugins.Services.Notifications;

/// <summary>
/// Provides plugin access to ValtaLor notifications.
/// </summary>
public interface INotificationManager
{
    /// <summary>
    /// Shows a transient informational notification to the user.
    /// </summary>
    /// <param name="request">The notification display request.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>The result of the notification request.</returns>
    Task<PluginNotificationResult> ShowInfoAsync(
        PluginNotificationDisplayRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Shows a transient error notification to the user.
    /// </summary>
    /// <param name="request">The error notification display request.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>The result of the notification request.</returns>
    Task<PluginNotificationResult> ShowErrorAsync(
        PluginNotificationDisplayRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Adds a persistent notification to the ValtaLor notification center.
    /// </summary>
    /// <param name="request">The notification center request.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>The result of the notification request.</returns>
    Task<PluginNotificationResult> AddToNotificationCenterAsync(
        PluginNotificationCenterRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Starts a progress notification.
    /// </summary>
    /// <param name="request">The progress notification request.</param>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>The result of the progress notification request.</returns>
    Task<PluginProgressNotificationResult> StartProgressAsync(
        PluginProgressNotificationRequest request,
        CancellationToken cancellationToken);
}
