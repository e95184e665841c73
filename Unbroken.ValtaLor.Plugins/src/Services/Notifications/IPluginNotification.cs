using System;
using System.Threading;
using System.Threading.Tasks;

namespace Unbroken.ValtaLor.Plugins.Services.Notifications;

/// <summary>
/// Represents a plugin notification.
/// </summary>
public interface IPluginNotification
{
    /// <summary>
    /// Gets the notification message text.
    /// </summary>
    string Message { get; }

    /// <summary>
    /// Gets the date/time the notification was raised.
    /// </summary>
    DateTimeOffset DateRaised { get; }

    /// <summary>
    /// Gets a value indicating whether the notification has been read.
    /// </summary>
    bool IsRead { get; }

    /// <summary>
    /// Gets a value indicating whether the notification has been dismissed.
    /// </summary>
    bool IsDismissed { get; }

    /// <summary>
    /// Gets the notification severity.
    /// </summary>
    PluginNotificationSeverity Severity { get; }

    /// <summary>
    /// Requests that ValtaLor dismiss this notification.
    /// </summary>
    /// <param name="cancellationToken">A token used to cancel the operation.</param>
    /// <returns>A task that completes when the notification has been dismissed.</returns>
    Task DismissAsync(CancellationToken cancellationToken);
}
