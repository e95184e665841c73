using System;using System.Collections.Generic;using System.Threading;using System.Threading.Tasks;
using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Services.Notifications;

/// <summary>A transient host notification requested by a plugin.</summary>
public class PluginNotificationDisplayRequest
{
    /// <summary>Initializes a display notification with the caller's fallback message.</summary>
    public PluginNotificationDisplayRequest(string message)
        : this(new PluginText(message))
    {
    }

    /// <summary>Gets optional actions exposed while the notification remains visible.</summary>
    public System.Collections.Generic.IReadOnlyList<PluginNotificationAction> Actions
    {
        // Defaults to an empty list, so the host never has to handle null actions.
        get; init;
    } = Array.Empty<PluginNotificationAction>();

    /// <summary>Initializes a locale-resolvable display notification.</summary>
    public PluginNotificationDisplayRequest(PluginText message)
    {
        // A message is always required; the string overload passes through this check after
        // wrapping.
        ArgumentNullException.ThrowIfNull(message);
        Message = message;
    }

    /// <summary>Gets the message the host may localize or replay in the notification center.</summary>
    public PluginText Message
    {
        get;
    }

    /// <summary>Gets the minimum time prior to an optional auto-dismiss phase.</summary>
    public TimeSpan? MinimumLifeSpan
    {
        // Null leaves the lifespan to the host.
        get; init;
    }

    /// <summary>Gets an optional host-owned icon selector, or null for the host default.</summary>
    public PluginNotificationIcon Icon
    {
        get; init;
    }
}

/// <summary>A persistent notification request for important plugin information.</summary>
public class PluginNotificationCenterRequest
{
    /// <summary>Initializes a notification center item with the caller's fallback message.</summary>
    public PluginNotificationCenterRequest(string message)
        : this(new PluginText(message))
    {
    }

    /// <summary>Gets optional actions exposed from the notification center.</summary>
    public System.Collections.Generic.IReadOnlyList<PluginNotificationAction> Actions
    {
        // Defaults to an empty list, never null, unless a caller sets null.
        get; init;
    } = Array.Empty<PluginNotificationAction>();

    /// <summary>Initializes a locale-resolvable notification center item.</summary>
    public PluginNotificationCenterRequest(PluginText message)
    {
        ArgumentNullException.ThrowIfNull(message);
        Message = message;
    }

    /// <summary>Gets the message the host may localize or replay in the notification center.</summary>
    public PluginText Message
    {
        get;
    }

    /// <summary>Gets the urgency associated with the notification.</summary>
    public PluginNotificationSeverity Severity
    {
        // Without an initializer, severity is the enum's default value.
        get; init;
    }

    /// <summary>Gets an optional host-owned icon selector, or null for the host default.</summary>
    public PluginNotificationIcon Icon
    {
        get; init;
    }
}

/// <summary>A persistent operation indicator that must reach a terminal state.</summary>
public sealed class PluginProgressNotificationRequest
{
    /// <summary>Initializes a progress notification with the caller's fallback message.</summary>
    public PluginProgressNotificationRequest(string message)
        : this(new PluginText(message))
    {
    }

    /// <summary>Gets optional actions exposed from the progress notification.</summary>
    public System.Collections.Generic.IReadOnlyList<PluginNotificationAction> Actions
    {
        // Defaults to an empty list, so the indicator starts with no actions unless given some.
        get; init;
    } = Array.Empty<PluginNotificationAction>();

    /// <summary>Initializes a locale-resolvable progress notification.</summary>
    public PluginProgressNotificationRequest(PluginText message)
    {
        ArgumentNullException.ThrowIfNull(message);
        Message = message;
    }

    /// <summary>Gets the message the host may localize or replay in the notification center.</summary>
    public PluginText Message
    {
        get;
    }

    /// <summary>Gets an optional host-owned icon selector, or null for the host default.</summary>
    public PluginNotificationIcon Icon
    {
        get; init;
    }
}

/// <summary>A transient meaning update for an active progress notification.</summary>
public sealed class PluginProgressUpdateRequest
{
    /// <summary>
    /// The parameterless form leaves the message null, so an update can change only the icon or the
    /// actions.
    /// </summary>
    public PluginProgressUpdateRequest()
    {
    }

    /// <summary>Initializes a progress update with the caller's fallback message.</summary>
    public PluginProgressUpdateRequest(string message)
        : this(new PluginText(message))
    {
    }

    /// <summary>Initializes a locale-resolvable progress update.</summary>
    public PluginProgressUpdateRequest(PluginText message)
    {
        ArgumentNullException.ThrowIfNull(message);
        Message = message;
    }

    /// <summary>Gets the message the host may localize or replay in the notification center.</summary>
    public PluginText Message
    {
        // Unlike the other requests, the message is init-settable and may be null when only other
        // fields change.
        get; init;
    }

    /// <summary>Gets an optional host-owned icon selector, or null for the host default.</summary>
    public PluginNotificationIcon Icon
    {
        get; init;
    }

    /// <summary>Gets the complete replacement action list, or null to preserve the current actions.</summary>
    public System.Collections.Generic.IReadOnlyList<PluginNotificationAction> Actions
    {
        // Null keeps the existing actions, while an empty list removes them all.
        get; init;
    }
}
