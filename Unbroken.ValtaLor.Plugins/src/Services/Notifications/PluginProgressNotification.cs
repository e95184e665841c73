/*
 * Holds the message, actions and icon for completing a progress notification. It also defines two
 * result types that each require a notification exactly when the status is Published. Both results
 * reject undefined enum values.
 */
using System;
using System.Collections.Generic;
using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Services.Notifications;

public sealed class PluginProgressCompletionRequest
{
    /// <summary>
    /// A null or blank message makes the PluginText constructor throw.
    /// </summary>
    public PluginProgressCompletionRequest(string message)
        : this(new PluginText(message))
    {
    }

    /// <summary>
    /// Defaults to an empty array so the actions can be enumerated without a null check.
    /// </summary>
    public IReadOnlyList<PluginNotificationAction> Actions { get; init; } =
        Array.Empty<PluginNotificationAction>();

    public PluginProgressCompletionRequest(PluginText message)
    {
        ArgumentNullException.ThrowIfNull(message);
        Message = message;
    }

    public PluginText Message { get; }

    public PluginNotificationIcon Icon { get; init; }
}

public sealed class PluginNotificationResult
{
    public PluginNotificationResult(
        PluginNotificationStatus status,
        IPluginNotification notification = null)
    {
        // Rejects values cast to the enum that it does not declare.
        if (!Enum.IsDefined(status))
        {
            throw new ArgumentOutOfRangeException(nameof(status));
        }

        // Throws when the status is Published but no notification is given, and when another
        // status comes with a notification.
        if ((status == PluginNotificationStatus.Published) != (notification != null))
        {
            throw new ArgumentException(
                "A published result requires a notification, and other results cannot contain one.",
                nameof(notification));
        }

        Status = status;
        Notification = notification;
    }

    public PluginNotificationStatus Status { get; }

    public IPluginNotification Notification { get; }
}

public sealed class PluginProgressNotificationResult
{
    /// <summary>
    /// Applies the same rule as PluginNotificationResult, but holds a progress notification.
    /// </summary>
    public PluginProgressNotificationResult(
        PluginNotificationStatus status,
        IPluginProgressNotification notification = null)
    {
        if (!Enum.IsDefined(status))
        {
            throw new ArgumentOutOfRangeException(nameof(status));
        }

        if ((status == PluginNotificationStatus.Published) != (notification != null))
        {
            throw new ArgumentException(
                "A published result requires a progress notification, and other results cannot contain one.",
                nameof(notification));
        }

        Status = status;
        Notification = notification;
    }

    public PluginNotificationStatus Status { get; }

    public IPluginProgressNotification Notification { get; }
}
