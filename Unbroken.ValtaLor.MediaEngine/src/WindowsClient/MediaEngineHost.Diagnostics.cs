using System.Diagnostics;
using System.IO.Pipes;
using Microsoft.Extensions.Logging;
using Unbroken.ValtaLor.MediaEngine.Protocol;

namespace Unbroken.ValtaLor.MediaEngine.WindowsClient;

public sealed partial class MediaEngineHost
{
    /// <summary>
    /// Structured log helpers. The methods that only log at Debug check IsEnabled first, so the
    /// property arrays are not built when Debug is off.
    /// </summary>
    private static class Log
    {
        public static void WorkerReady(ILogger logger, int workerPid)
        {
            Extensions.Log(
                logger,
                LogLevel.Information,
                "Host",
                "WorkerReady",
                properties: new[]
                {
                    KeyValuePair.Create("workerPid", workerPid.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)),
                });
        }

        /// <summary>
        /// Blank lines are dropped, and so are lines at a level the logger has disabled.
        /// </summary>
        public static void WorkerOutput(
            ILogger logger,
            Process process,
            string eventName,
            LogLevel level,
            string? line)
        {
            if (string.IsNullOrWhiteSpace(line) || !logger.IsEnabled(level))
            {
                return;
            }

            Extensions.Log(
                logger,
                level,
                "Host",
                eventName,
                message: line,
                properties: MediaEngineHost.GetWorkerProcessProperties(process));
        }

        public static void WorkerExited(
            ILogger logger,
            Process process,
            long started,
            bool isShuttingDown)
        {
            // Logs at Information only for exit code 0 during shutdown. A crash, a kill, or any
            // exit outside disposal logs at Warning.
            Extensions.Log(
                logger,
                TryGetWorkerExitCode(process) == 0 && isShuttingDown
                    ? LogLevel.Information
                    : LogLevel.Warning,
                "Host",
                "WorkerExited",
                properties: MediaEngineHost.GetWorkerProcessProperties(
                    process,
                    KeyValuePair.Create("elapsedMs", Stopwatch.GetElapsedTime(started).TotalMilliseconds
                        .ToString("0.###", System.Globalization.CultureInfo.InvariantCulture))));
        }

        public static void WorkerStartupFailed(ILogger logger, WorkerStartupFailure failure)
        {
            Extensions.Log(
                logger,
                LogLevel.Error,
                "Host",
                "WorkerStartupFailed",
                message: failure.Exception.Message,
                exception: failure.Exception,
                properties: new[]
                {
                    KeyValuePair.Create("stage", failure.Stage),
                    KeyValuePair.Create("workerExitCode", failure.WorkerExitCode?.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)
                        ?? "unavailable"),
                    KeyValuePair.Create(
                        "failureType",
                        failure.Exception.InnerException?.GetType().Name),
                });
        }

        public static void WorkerReadyEventReceived(
            ILogger logger,
            string? correlationId,
            int workerPid)
        {
            if (!logger.IsEnabled(LogLevel.Debug))
            {
                return;
            }

            Extensions.Log(
                logger,
                LogLevel.Debug,
                "Host",
                "EventReceived",
                correlationId: correlationId,
                properties: new[]
                {
                    KeyValuePair.Create("eventKind", "WorkerReady"),
                    KeyValuePair.Create("workerPid", workerPid.ToString(
                        System.Globalization.CultureInfo.InvariantCulture)),
                });
        }

        public static void EventReceived(
            ILogger logger,
            string sessionId,
            string? correlationId,
            MediaEngineEvent.PayloadOneofCase eventPayload)
        {
            if (!logger.IsEnabled(LogLevel.Debug))
            {
                return;
            }

            Extensions.Log(
                logger,
                LogLevel.Debug,
                "Host",
                "EventReceived",
                sessionId,
                correlationId,
                properties: new[]
                {
                    KeyValuePair.Create("eventKind", eventPayload.ToString()),
                });
        }

        /// <summary>
        /// Logged at Debug because events arriving after a session closes are an expected case.
        /// </summary>
        public static void EventIgnored(
            ILogger logger,
            string sessionId,
            string? correlationId,
            MediaEngineEvent.PayloadOneofCase eventPayload)
        {
            if (!logger.IsEnabled(LogLevel.Debug))
            {
                return;
            }

            Extensions.Log(
                logger,
                LogLevel.Debug,
                "Host",
                "EventIgnored",
                sessionId,
                correlationId,
                "Event did not match an active session.",
                properties: new[]
                {
                    KeyValuePair.Create("eventKind", eventPayload.ToString()),
                });
        }

        /// <summary>
        /// Logged at Debug because the caller throws right afterwards and owns that error.
        /// </summary>
        public static void SessionCommandSkipped(
            ILogger logger,
            Process? process,
            NamedPipeServerStream? pipe,
            string sessionId,
            MediaEngineMessage message,
            MediaEngineCommand command,
            string reason)
        {
            Extensions.Log(
                logger,
                LogLevel.Debug,
                "Host",
                "SendCommandSkipped",
                sessionId,
                message.CorrelationId,
                properties: MediaEngineHost.GetWorkerProcessProperties(
                    process,
                    KeyValuePair.Create("command", command.PayloadCase.ToString()),
                    KeyValuePair.Create("reason", reason),
                    KeyValuePair.Create(
                        "pipeConnected",
                        MediaEngineHost.TryGetPipeIsConnected(pipe).ToString(
                            System.Globalization.CultureInfo.InvariantCulture))));
        }

        public static void SessionCommandCompleted(
            ILogger logger,
            Process? process,
            NamedPipeServerStream pipe,
            string sessionId,
            MediaEngineMessage message,
            MediaEngineCommand command,
            long started)
        {
            if (!logger.IsEnabled(LogLevel.Debug))
            {
                return;
            }

            Extensions.Log(
                logger,
                LogLevel.Debug,
                "Host",
                "SendCommandCompleted",
                sessionId,
                message.CorrelationId,
                properties: MediaEngineHost.GetWorkerProcessProperties(
                    process,
                    KeyValuePair.Create("command", command.PayloadCase.ToString()),
                    KeyValuePair.Create("elapsedMs", Stopwatch.GetElapsedTime(started)
                        .TotalMilliseconds.ToString("0.###",
                            System.Globalization.CultureInfo.InvariantCulture)),
                    KeyValuePair.Create(
                        "pipeConnected",
                        MediaEngineHost.TryGetPipeIsConnected(pipe).ToString(
                            System.Globalization.CultureInfo.InvariantCulture))));
        }
    }

}
