/*
 * Value records for worker startup results, pairing an optional ready event with an optional
 * failure.
 */
using global::Unbroken.ValtaLor.MediaEngine.Protocol;

namespace Unbroken.ValtaLor.MediaEngine.WindowsClient;

/// <summary>
/// A failure may have no worker exit code, so WorkerExitCode is nullable.
/// </summary>
internal readonly record struct WorkerStartupFailure(
    InvalidOperationException Exception,
    string Stage,
    int? WorkerExitCode);

internal readonly record struct WorkerReadyOutcome(
    WorkerReadyEvent? Ready,
    WorkerStartupFailure? Failure);
