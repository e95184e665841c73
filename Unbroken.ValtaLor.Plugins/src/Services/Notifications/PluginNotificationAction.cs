using System;using System.Threading;using System.Threading.Tasks;
using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Services.Notifications;

/// <summary>An optional action exposed by standard host notifications.</summary>
public sealed class PluginNotificationAction
{
    /// <summary>Initializes an action with the caller's fallback label.</summary>
    /// <param name="label">The visible action label already formatted by the plugin.</param>
    /// <param name="executeAsync">Work to perform when the host invokes the action.</param>
    public PluginNotificationAction(
        string label,
        Func<CancellationToken, Task> executeAsync)
        : this(new PluginText(label), executeAsync)
    {
    }

    /// <summary>Gets whether the host closes the notification after an invocation starts.</summary>
    public bool DismissNotificationAfterExecution
    {
        // Defaults to true: the notification closes once the action starts, unless this is set to
        // false.
        get; init;
    } = true;

    /// <summary>Initializes a locale-resolvable notification action.</summary>
    public PluginNotificationAction(
        PluginText label,
        Func<CancellationToken, Task> executeAsync)
    {
        // Both the label and the operation are required; an action with either missing is rejected
        // when it is built.
        ArgumentNullException.ThrowIfNull(label);
        ArgumentNullException.ThrowIfNull(executeAsync);
        Label = label;
        ExecuteAsync = executeAsync;
    }

    /// <summary>Gets the visible action label.</summary>
    public PluginText Label
    {
        get;
    }

    /// <summary>Gets the cancellation-aware action operation.</summary>
    public Func<CancellationToken, Task> ExecuteAsync
    {
        get;
    }
}
