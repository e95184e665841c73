/*
 * Immutable value snapshot of frame presenter counters for display calls, polling, render
 * scheduling and delays, with nested invalidate timings; IsEmpty reports whether any tracked
 * counter has moved.
 */
namespace Unbroken.ValtaLor.MediaEngine.WindowsClient.Presentation;

internal readonly record struct FramePresenterDiagnostics(
    long DisplayFrameCalls,
    long PollTicks,
    long EventChecks,
    long WatchdogChecks,
    long PollFrames,
    long PollSkipped,
    long LastPolledSequence,
    long LastPolledFrameAgeTicks,
    long MaxPolledFrameAgeTicks,
    long RenderScheduled,
    long RenderCompleted,
    long RenderCoalesced,
    long SourceChangedCount,
    long MaxRenderDelayTicks,
    FramePresentationDriver PresentationDriver,
    FrameRenderingTimingDiagnostics RenderingTiming)
{
    /// <summary>
    /// True only when these counters and the nested timings are all zero; event and watchdog
    /// checks, polled sequence, polled frame ages and the driver are not consulted.
    /// </summary>
    public bool IsEmpty => DisplayFrameCalls == 0
        && PollTicks == 0
        && PollFrames == 0
        && PollSkipped == 0
        && RenderScheduled == 0
        && RenderCompleted == 0
        && RenderCoalesced == 0
        && SourceChangedCount == 0
        && MaxRenderDelayTicks == 0
        && RenderingTiming.IsEmpty;
}
