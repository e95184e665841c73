namespace Unbroken.ValtaLor.Plugins.Services.Notifications;

/// <summary>
/// Identifies a plugin notification severity.
/// </summary>
public enum PluginNotificationSeverity
{
    /// <summary>
    /// Information notification.
    /// </summary>
    Information,

    /// <summary>
    /// Error notification.
    /// </summary>
    Error
}
