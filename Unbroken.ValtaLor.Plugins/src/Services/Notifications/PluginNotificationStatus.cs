namespace Unbroken.ValtaLor.Plugins.Services.Notifications;

/// <summary>
/// Identifies the outcome of a notification operation.
/// </summary>
public enum PluginNotificationStatus
{
    /// <summary>
    /// The notification was published.
    /// </summary>
    Published,

    /// <summary>
    /// The notification was intentionally suppressed.
    /// </summary>
    Suppressed,

    /// <summary>
    /// Notifications are unavailable in the current context.
    /// </summary>
    Unavailable,

    /// <summary>
    /// The notification failed.
    /// </summary>
    Failed
}
