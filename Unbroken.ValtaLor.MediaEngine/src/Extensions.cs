using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Unbroken.ValtaLor.MediaEngine.Protocol;
using Unbroken.ValtaLor.MediaEngine.WindowsClient.Diagnostics;

namespace Unbroken.ValtaLor.MediaEngine;

/// <summary>
/// Shared helpers of the client. Declared in the parent namespace of every caller, so the
/// extension form <c>logger.Log(level, component, eventName, ...)</c> binds here before
/// Microsoft's <c>LoggerExtensions.Log</c>; the project also names this class
/// <c>MediaEngineDiagnosticsLog</c>.
/// </summary>
internal static class Extensions
{
    /// <summary>
    /// Writes one structured diagnostics entry; nothing is built when the level is disabled.
    /// </summary>
    public static void Log(
        this ILogger logger,
        LogLevel level,
        string component,
        string eventName,
        string? sessionId = null,
        string? correlationId = null,
        string? message = null,
        Exception? exception = null,
        params KeyValuePair<string, string>[] properties)
    {
        if (!logger.IsEnabled(level))
        {
            return;
        }

        var entry = new MediaEngineLogEntry(component, eventName, sessionId, correlationId, message, properties);
        logger.Log(level, new EventId(0, eventName), entry, exception, static (state, error) => state.FormatMessage(error));
    }

    /// <summary>
    /// Wraps a command in a new envelope with a fresh correlation id; a null session id (worker
    /// commands such as Shutdown) is sent as an empty string.
    /// </summary>
    public static MediaEngineMessage ToMessage(this MediaEngineCommand command, string? sessionId) =>
        new()
        {
            CorrelationId = MediaEnginePipeProtocol.NextCorrelationId(
                command.PayloadCase.ToString().ToLowerInvariant()),
            SessionId = sessionId ?? string.Empty,
            Command = command,
        };

    public static bool HasShutdownStartedOrFinished(this Dispatcher dispatcher) =>
        dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished;

    public static bool TryBeginInvoke(this Dispatcher dispatcher, Action action) =>
        dispatcher.TryBeginInvoke(DispatcherPriority.Normal, action);

    /// <summary>
    /// Queues the action unless the dispatcher is shutting down; returns whether it was queued.
    /// </summary>
    public static bool TryBeginInvoke(this Dispatcher dispatcher, DispatcherPriority priority, Action action)
    {
        if (dispatcher.HasShutdownStartedOrFinished())
        {
            return false;
        }

        return dispatcher.BeginInvoke(priority, action).Status != DispatcherOperationStatus.Aborted;
    }

    /// <summary>
    /// Runs the action on the dispatcher thread and waits for it; returns false when the
    /// dispatcher is shutting down or shuts down before the action ran.
    /// </summary>
    public static bool TryInvoke(this Dispatcher dispatcher, Action action)
    {
        if (dispatcher.HasShutdownStartedOrFinished())
        {
            return false;
        }

        if (dispatcher.CheckAccess())
        {
            action();
            return true;
        }

        try
        {
            dispatcher.Invoke(action);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs the action at once on the dispatcher thread, otherwise queues it.
    /// </summary>
    public static bool TryRunOrBeginInvoke(this Dispatcher dispatcher, DispatcherPriority priority, Action action)
    {
        if (!dispatcher.CheckAccess())
        {
            return dispatcher.TryBeginInvoke(priority, action);
        }

        action();
        return true;
    }
}
