namespace Unbroken.ValtaLor.MediaEngine.WindowsClient;

/// <summary>
/// Describes a worker lifecycle/status transition surfaced to client callers.
/// </summary>
/// <param name="workerPid">Process identifier of the dedicated worker, or <see langword="null"/> when stopped.</param>
/// <param name="isRunning">True when the dedicated worker process is running.</param>
/// <param name="errorMessage">Reported detail when the transition represents a failure state.</param>
public sealed class MediaEngineWorkerStateChangedEventArgs(int? workerPid, bool isRunning, string? errorMessage) : EventArgs
{
    /// <summary>
    /// Process identifier of the dedicated worker, or <see langword="null"/> when stopped.
    /// </summary>
    public int? WorkerPid { get; } = workerPid;

    /// <summary>
    /// True when the dedicated worker process is running.
    /// </summary>
    public bool IsRunning { get; } = isRunning;

    /// <summary>
    /// Reported detail when the transition represents a failure state.
    /// </summary>
    public string? ErrorMessage { get; } = errorMessage;
}
