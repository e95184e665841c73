using Microsoft.Extensions.Logging;

namespace Unbroken.ValtaLor.MediaEngine.WindowsClient;

/// <summary>
/// Settings a <see cref="MediaEngineHost"/> reads when it starts its worker process.
/// </summary>
public sealed class MediaEngineClientOptions
{
    /// <summary>
    /// Creates the host's diagnostics logger; without one the host logs nothing.
    /// </summary>
    public ILoggerFactory? LoggerFactory { get; set; }

    /// <summary>
    /// Full path of <see cref="MediaEngineClientDefaults.WorkerExecutableName"/>.
    /// </summary>
    public string? WorkerPath { get; set; }

    /// <summary>
    /// Folder of the VLC runtime the worker loads, passed as <c>--vlc-root</c>.
    /// </summary>
    public string? VlcRoot { get; set; }

    /// <summary>
    /// VLC configuration file the worker reads, passed as <c>--vlc-config</c>.
    /// </summary>
    public string? VlcConfigPath { get; set; }

    /// <summary>
    /// How long a worker start may take, from launch to its ready message.
    /// </summary>
    public TimeSpan StartupTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Video frames are presented when the worker signals a new frame, rather than by polling.
    /// </summary>
    public bool UseFrameReadyNotificationsForVideoFrames { get; set; } = true;

    /// <summary>
    /// Lowest level the worker logs; <see cref="LogLevel.None"/> leaves it to the worker.
    /// </summary>
    public LogLevel WorkerMinimumLogLevel { get; set; } = LogLevel.None;

    /// <summary>
    /// The host's log file; the worker writes beside it, e.g. "app.log" gives "app.worker.log".
    /// </summary>
    public string? WorkerLogFilePath { get; set; }

    public bool WriteWorkerLogsToStandardOutput { get; set; }

    public bool IncludeWorkerFrameEvents { get; set; }

    public int WorkerMaxQueuedLogEvents { get; set; }

    /// <summary>
    /// True when a worker log level, log file or standard-output logging was asked for.
    /// </summary>
    public bool IsWorkerLoggingRequested =>
        WorkerMinimumLogLevel != LogLevel.None ||
        !string.IsNullOrWhiteSpace(WorkerLogFilePath) ||
        WriteWorkerLogsToStandardOutput;
}
