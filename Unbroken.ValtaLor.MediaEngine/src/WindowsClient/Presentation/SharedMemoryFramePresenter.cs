/*
 * Shows video frames that another process writes into a named shared memory mapping, through a WPF
 * InteropBitmap created on a shared dispatcher. A second, small metadata mapping is read like a
 * seqlock to learn the latest published frame sequence and its publish timestamp. Frames are
 * detected either by a frame-ready notification subscription or by a 16 ms DispatcherTimer, and
 * both paths end in PresentFrame, which invalidates the bitmap so WPF re-reads the shared pixels.
 * Presentation starts only after both the bitmap has been built on the dispatcher and StartPolling
 * has been called, in either order. Retire stops presenting while keeping the mappings open, and
 * Dispose also releases the mappings; many counters are updated with Interlocked and drained by
 * SnapshotAndResetDiagnostics.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;
using System.Threading;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Unbroken.ValtaLor.MediaEngine.Protocol;
using Unbroken.ValtaLor.MediaEngine.WindowsClient.Diagnostics;

namespace Unbroken.ValtaLor.MediaEngine.WindowsClient.Presentation;

internal sealed class SharedMemoryFramePresenter : IDisposable
{
    /// <summary>
    /// AppContext switch that, when set to true, makes ResolvePresentationDriver choose the timer
    /// driver instead of frame-arrival notifications.
    /// </summary>
    internal const string LegacyFrameTimerSwitchName =
        "Unbroken.ValtaLor.MediaEngine.UseLegacyFrameTimer";
    /// <summary>
    /// Tick interval of the fallback DispatcherTimer driver.
    /// </summary>
    internal static readonly TimeSpan LegacyFramePollInterval =
        TimeSpan.FromMilliseconds(16);
    private static readonly Action<ILogger, string, long, double, Exception?>
        LogFirstFramePolled =
            LoggerMessage.Define<string, long, double>(
                LogLevel.Information,
                new EventId(2, "FirstFramePolled"),
                "First media engine frame observed from shared metadata for session {SessionId}: sequence={Sequence}, ageMs={AgeMs}.");
    private static readonly Action<ILogger, string, FramePresentationDriver,
        Exception?> LogPresentationDriverStarted =
            LoggerMessage.Define<string, FramePresentationDriver>(
                LogLevel.Information,
                new EventId(3, "PresentationDriverStarted"),
                "Media engine frame presentation started for session {SessionId}: driver={PresentationDriver}.");
    private readonly Dispatcher _dispatcher;
    private readonly MemoryMappedFile _mapping;
    private readonly MemoryMappedFile? _metadataMapping;
    private readonly MemoryMappedViewAccessor? _metadataAccessor;
    private readonly DispatcherTimer? _pollTimer;
    private readonly Func<string, EventWaitHandle>? _openFrameReadyEvent;
    private readonly TimeSpan? _watchdogInterval;
    private readonly Action<bool> _frameAvailable;
    private readonly Action _renderFrame;
    private SharedFrameNotifications.Subscription? _frameNotifications;
    private readonly DispatcherJankMonitor _jankMonitor;
    private readonly ILogger _logger;
    private readonly string _sessionId;
    private FramePresentationDriver _presentationDriver;
    private InteropBitmap? _bitmap;
    private ImageSource? _source;
    /// <summary>
    /// Gate of 0 or 1 that allows one queued render at a time; set in ScheduleRender and cleared by
    /// RenderScheduledFrame or by a failed queue attempt.
    /// </summary>
    private int _renderPending;
    /// <summary>
    /// Bumped by each DisplayFrame call so that a render in progress can tell whether a newer frame
    /// arrived while it ran.
    /// </summary>
    private long _latestFrameVersion;
    /// <summary>
    /// Last accepted metadata sequence; used to drop repeats and to count skipped sequences, and
    /// never reset by the diagnostics snapshot.
    /// </summary>
    private long _lastPolledSequence;
    private long _displayFrameCalls;
    private long _pollTicks;
    private long _eventChecks;
    private long _watchdogChecks;
    private long _pollFrames;
    private long _totalPollFrames;
    private long _totalRenderedFrames;
    private long _pollSequenceGaps;
    private long _pollSkipped;
    private long _maxPolledFrameAgeTicks;
    private long _lastPolledFrameAgeTicks;
    private long _firstPolledFrameLogged;
    private long _renderScheduled;
    private long _renderCompleted;
    private long _renderCoalesced;
    private long _sourceChangedCount;
    private long _renderQueuedAtTicks;
    private long _maxRenderDelayTicks;
    private long _invalidateCalls;
    private long _totalInvalidateTicks;
    private long _maxInvalidateTicks;
    /// <summary>
    /// One-shot flags held as ints so Interlocked.Exchange and CompareExchange can test and set
    /// them atomically.
    /// </summary>
    private int _pollStarted;
    private int _presentationClockStarted;
    private int _retireStarted;
    private int _disposeStarted;

    public SharedMemoryFramePresenter(
        FormatChangedEvent format,
        ILogger logger,
        string sessionId,
        FramePresentationDriver? presentationDriver = null,
        Func<string, EventWaitHandle>? openFrameReadyEvent = null,
        TimeSpan? watchdogInterval = null)
    {
        ArgumentNullException.ThrowIfNull(format);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);

        // Only the Rv32 layout is accepted; any other pixel format fails construction before any
        // mapping is opened.
        if (format.PixelFormat != MediaEnginePixelFormat.Rv32)
        {
            throw new NotSupportedException(
                $"Unsupported media engine pixel format: {format.PixelFormat}.");
        }

        Width = format.Width;
        Height = format.Height;
        var displaySize = MediaEngineVideoGeometry.GetDisplaySize(format);
        DisplayWidth = displaySize.Width;
        DisplayHeight = displaySize.Height;
        Stride = format.Stride;
        MemoryMapName = format.MemoryMapName;
        FrameMetadataMapName =
            FrameMetadataLayout.GetMetadataMapName(MemoryMapName);
        _dispatcher = ThreadSeparatedImage.CommonDispatcher;
        _logger = logger;
        _sessionId = sessionId;
        _presentationDriver = presentationDriver
            ?? ResolvePresentationDriver();
        _openFrameReadyEvent = openFrameReadyEvent;
        _watchdogInterval = watchdogInterval;
        _frameAvailable = OnFrameAvailable;
        _renderFrame = RenderScheduledFrame;
        // The pixel mapping must already exist and is opened read-only, so the producing side has
        // to create it first.
        _mapping = MemoryMappedFile.OpenExisting(
            MemoryMapName,
            MemoryMappedFileRights.Read);

        // The raw handle is taken now so the dispatcher callback below can build the bitmap over
        // the same section.
        var mappingHandle = _mapping.SafeMemoryMappedFileHandle.DangerousGetHandle();
        MemoryMappedFile? metadataMapping = null;
        try
        {
            metadataMapping = MemoryMappedFile.OpenExisting(
                FrameMetadataMapName,
                MemoryMappedFileRights.Read);
            _metadataAccessor = metadataMapping.CreateViewAccessor(
                0,
                FrameMetadataLayout.Size,
                MemoryMappedFileAccess.Read);
            _metadataMapping = metadataMapping;
        }
        catch (Exception ex) when (
            ex is ArgumentException or IOException or UnauthorizedAccessException)
        {
            _metadataAccessor?.Dispose();
            metadataMapping?.Dispose();
            _mapping.Dispose();
            throw;
        }

        IsPollingLatestFrame = true;
        // The timer is always created but only started when the legacy driver ends up in use.
        _pollTimer = new DispatcherTimer(
            DispatcherPriority.Render,
            _dispatcher)
        {
            Interval = LegacyFramePollInterval,
        };
        _pollTimer.Tick += PollLatestFrameFromTimer;
        _jankMonitor = DispatcherJankMonitor.Start(
            _dispatcher,
            logger,
            "FramePresenter",
            sessionId);

        // Bitmap creation runs later on the dispatcher at Background priority; if the work can't
        // be queued, the presenter disposes itself instead of staying without a bitmap.
        if (!_dispatcher.TryBeginInvoke(DispatcherPriority.Background, () =>
        {
            if (IsDisposed)
            {
                return;
            }

            try
            {
                var bitmap = VideoFrameImageSource.CreateVisibleBitmap(
                    mappingHandle,
                    format);
                _bitmap = bitmap;
                _source = VideoFrameImageSource.Create(bitmap, format);
                // Starts presentation only if StartPolling has already run; otherwise StartPolling
                // starts it later.
                TryStartPresentationClockCore();
            }
            catch (Exception ex) when (IsRecoverable(ex))
            {
                // Non-fatal failures while building the bitmap disable the presenter by logging
                // and disposing it rather than throwing on the dispatcher.
                LogUnavailable(ex, "Initialize");
                Dispose();
            }
        }))
        {
            Dispose();
        }
    }

    public int Width { get; }
    public int Height { get; }
    public double DisplayWidth { get; }
    public double DisplayHeight { get; }
    public int Stride { get; }
    public string MemoryMapName { get; }
    public string FrameMetadataMapName { get; }
    public bool IsPollingLatestFrame { get; }
    public ImageSource? CurrentSource { get; private set; }
    public long PresentedFrames => Interlocked.Read(ref _totalRenderedFrames);
    public long PolledFrames => Interlocked.Read(ref _totalPollFrames);
    public long PollSequenceGaps => Interlocked.Read(ref _pollSequenceGaps);
    public TimeSpan LastPolledFrameAge =>
        StopwatchTicksToTimeSpan(Interlocked.Read(ref _lastPolledFrameAgeTicks));

    public event EventHandler? SourceChanged;

    internal FramePresentationDriver PresentationDriver => _presentationDriver;
    /// <summary>
    /// Reports the subscription for the frame-arrival driver and the timer state for the timer
    /// driver.
    /// </summary>
    internal bool IsPresentationClockRunning =>
        _presentationDriver == FramePresentationDriver.FrameArrival
            ? Volatile.Read(ref _frameNotifications) is not null
            : _pollTimer?.IsEnabled ?? false;
    internal bool IsPollingTimerRunning => _pollTimer?.IsEnabled ?? false;
    internal SharedFrameNotifications? NotificationSource =>
        _frameNotifications?.Source;

    /// <summary>
    /// Returns FrameArrival unless the argument is false or the legacy switch is present and true;
    /// for example, with the switch absent the result is FrameArrival, and with it set to true the
    /// result is LegacyDispatcherTimer.
    /// </summary>
    internal static FramePresentationDriver ResolvePresentationDriver(
        bool useFrameReadyNotifications = true)
    {
        return useFrameReadyNotifications &&
            !(AppContext.TryGetSwitch(
                LegacyFrameTimerSwitchName,
                out var legacyTimerEnabled) &&
            legacyTimerEnabled)
                ? FramePresentationDriver.FrameArrival
                : FramePresentationDriver.LegacyDispatcherTimer;
    }

    /// <summary>
    /// Marks polling as requested exactly once; if the request can't go ahead, the flag is put back
    /// to 0 so a later call can try again.
    /// </summary>
    internal void StartPolling()
    {
        if (IsDisposed ||
            Volatile.Read(ref _retireStarted) != 0 ||
            Interlocked.Exchange(ref _pollStarted, 1) != 0)
        {
            return;
        }

        // On the dispatcher thread the clock is started directly; from other threads it is queued
        // at Render priority.
        if (_dispatcher.CheckAccess())
        {
            if (_dispatcher.HasShutdownStartedOrFinished() || IsDisposed)
            {
                Interlocked.Exchange(ref _pollStarted, 0);
            }
            else
            {
                TryStartPresentationClockCore();
            }

            return;
        }

        if (!_dispatcher.TryBeginInvoke(DispatcherPriority.Render, () =>
        {
            if (IsDisposed)
            {
                return;
            }

            TryStartPresentationClockCore();
        }))
        {
            Interlocked.Exchange(ref _pollStarted, 0);
        }
    }

    /// <summary>
    /// Stops the frame source once, and after that every frame path returns early; the mappings
    /// stay open until Dispose.
    /// </summary>
    internal void Retire()
    {
        if (!IsDisposed &&
            Interlocked.Exchange(ref _retireStarted, 1) == 0)
        {
            StopPresentationClock();
        }
    }

    /// <summary>
    /// Records that a new frame exists and asks for a render, and multiple calls before the render
    /// runs collapse into one.
    /// </summary>
    public void DisplayFrame()
    {
        if (IsDisposed ||
            Volatile.Read(ref _retireStarted) != 0)
        {
            return;
        }

        Interlocked.Increment(ref _latestFrameVersion);
        Interlocked.Increment(ref _displayFrameCalls);
        ScheduleRender(Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// Each counter is swapped with zero so that every snapshot covers only the interval since the
    /// previous one, while the last sequence is read without reset because it stays the baseline
    /// for gap and repeat checks.
    /// </summary>
    public FramePresenterDiagnostics SnapshotAndResetDiagnostics()
    {
        return new FramePresenterDiagnostics(
            Interlocked.Exchange(ref _displayFrameCalls, 0),
            Interlocked.Exchange(ref _pollTicks, 0),
            Interlocked.Exchange(ref _eventChecks, 0),
            Interlocked.Exchange(ref _watchdogChecks, 0),
            Interlocked.Exchange(ref _pollFrames, 0),
            Interlocked.Exchange(ref _pollSkipped, 0),
            Interlocked.Read(ref _lastPolledSequence),
            Interlocked.Exchange(ref _lastPolledFrameAgeTicks, 0),
            Interlocked.Exchange(ref _maxPolledFrameAgeTicks, 0),
            Interlocked.Exchange(ref _renderScheduled, 0),
            Interlocked.Exchange(ref _renderCompleted, 0),
            Interlocked.Exchange(ref _renderCoalesced, 0),
            Interlocked.Exchange(ref _sourceChangedCount, 0),
            Interlocked.Exchange(ref _maxRenderDelayTicks, 0),
            _presentationDriver,
            new FrameRenderingTimingDiagnostics(
                Interlocked.Exchange(ref _invalidateCalls, 0),
                Interlocked.Exchange(ref _totalInvalidateTicks, 0),
                Interlocked.Exchange(ref _maxInvalidateTicks, 0)));
    }

    /// <summary>
    /// Timer tick entry point; it presents directly only when the driver is FrameArrival and
    /// otherwise goes through DisplayFrame and its render coalescing.
    /// </summary>
    private void PollLatestFrameFromTimer(object? sender, EventArgs e)
    {
        PollLatestFrame(presentImmediately: _presentationDriver ==
            FramePresentationDriver.FrameArrival);
    }

    /// <summary>
    /// Callback handed to the notification subscription, where the flag separates watchdog-driven
    /// checks from real frame-ready signals in the counters.
    /// </summary>
    private void OnFrameAvailable(bool fromWatchdog)
    {
        if (IsDisposed ||
            Volatile.Read(ref _retireStarted) != 0)
        {
            return;
        }

        if (fromWatchdog)
        {
            Interlocked.Increment(ref _watchdogChecks);
        }
        else
        {
            Interlocked.Increment(ref _eventChecks);
        }

        PollLatestFrame(presentImmediately: true);
    }

    /// <summary>
    /// Reads the metadata block and, when it holds a new complete frame, counts it and presents it
    /// either at once or through the render queue.
    /// </summary>
    private void PollLatestFrame(bool presentImmediately)
    {
        if (IsDisposed ||
            Volatile.Read(ref _retireStarted) != 0)
        {
            return;
        }

        Interlocked.Increment(ref _pollTicks);
        var previousSequence = Volatile.Read(ref _lastPolledSequence);
        var accessor = _metadataAccessor;
        if (accessor is null)
        {
            Interlocked.Increment(ref _pollSkipped);
            return;
        }

        // An odd or non-positive version means the writer is mid-update or nothing has been
        // published yet, so the read is skipped.
        var firstSequence = accessor.ReadInt64(FrameMetadataLayout.VersionOffset);
        if (firstSequence <= 0 || (firstSequence & 1L) != 0)
        {
            Interlocked.Increment(ref _pollSkipped);
            return;
        }

        // The barriers keep the payload reads between the two version reads, so a matching even
        // version on both sides means sequence and timestamp came from one write; for example, 4
        // then 4 is accepted, while 4 then 6 is rejected.
        Thread.MemoryBarrier();
        var sequence = accessor.ReadInt64(FrameMetadataLayout.FrameSequenceOffset);
        var publishedTicks = accessor.ReadInt64(FrameMetadataLayout.FrameClockTicksOffset);
        Thread.MemoryBarrier();
        var secondSequence = accessor.ReadInt64(FrameMetadataLayout.VersionOffset);
        // Also rejects a sequence of zero or below and the same sequence as last time, so one
        // frame is never presented twice.
        if (firstSequence != secondSequence ||
            (secondSequence & 1L) != 0 ||
            sequence <= 0 ||
            sequence == previousSequence)
        {
            Interlocked.Increment(ref _pollSkipped);
            return;
        }

        // Adds the number of frames that were never seen; for example, previous 10 and now 13 adds
        // 2, while the very first frame adds nothing.
        if (previousSequence > 0 && sequence > previousSequence + 1)
        {
            Interlocked.Add(
                ref _pollSequenceGaps,
                sequence - previousSequence - 1);
        }

        Volatile.Write(ref _lastPolledSequence, sequence);
        Interlocked.Increment(ref _pollFrames);
        Interlocked.Increment(ref _totalPollFrames);
        // The age is only meaningful if the publisher wrote its timestamp with the same Stopwatch
        // clock, and non-positive ages are left out of the age statistics.
        var framePublishedAgeTicks = Stopwatch.GetTimestamp() -
            publishedTicks;
        if (framePublishedAgeTicks > 0)
        {
            Interlocked.Exchange(
                ref _lastPolledFrameAgeTicks,
                framePublishedAgeTicks);
            UpdateMax(ref _maxPolledFrameAgeTicks, framePublishedAgeTicks);
        }

        // Logs only the first accepted frame, and the compare-exchange keeps that to a single log
        // line even when polls race.
        if (Interlocked.CompareExchange(
            ref _firstPolledFrameLogged,
            1,
            0) == 0)
        {
            LogFirstFramePolled(
                _logger,
                _sessionId,
                sequence,
                StopwatchTicksToMilliseconds(framePublishedAgeTicks),
                null);
        }

        if (presentImmediately)
        {
            Interlocked.Increment(ref _displayFrameCalls);
            PresentFrame();
        }
        else
        {
            DisplayFrame();
        }
    }
    /// <summary>
    /// Both bitmap and source are needed; before the dispatcher callback in the constructor builds
    /// them, the call returns after only counting it.
    /// </summary>
    private void PresentFrame()
    {
        if (IsDisposed ||
            Volatile.Read(ref _retireStarted) != 0)
        {
            return;
        }

        Interlocked.Increment(ref _renderCompleted);
        var bitmap = _bitmap;
        var source = _source;
        if (bitmap is null || source is null)
        {
            return;
        }

        // SourceChanged fires only when CurrentSource moves to a different object, which in
        // practice is the first presented frame.
        var sourceChanged = !ReferenceEquals(CurrentSource, source);
        CurrentSource = source;
        InvalidateBitmap(bitmap);
        Interlocked.Increment(ref _totalRenderedFrames);
        if (sourceChanged)
        {
            Interlocked.Increment(ref _sourceChangedCount);
            SourceChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The first caller takes the gate and queues a render; later callers count as coalesced
    /// because the queued render re-checks the frame version when it finishes.
    /// </summary>
    private void ScheduleRender(long queuedAtTicks)
    {
        if (IsDisposed)
        {
            return;
        }

        if (Interlocked.CompareExchange(ref _renderPending, 1, 0) != 0)
        {
            Interlocked.Increment(ref _renderCoalesced);
            return;
        }

        Interlocked.Exchange(ref _renderQueuedAtTicks, queuedAtTicks);
        Interlocked.Increment(ref _renderScheduled);
        // If the dispatcher won't take the work, the scheduled count and the gate are rolled back
        // so that the next frame can try again.
        if (!_dispatcher.TryBeginInvoke(
            DispatcherPriority.Render,
            _renderFrame))
        {
            Interlocked.Decrement(ref _renderScheduled);
            Interlocked.Exchange(ref _renderPending, 0);
        }
    }

    /// <summary>
    /// Runs on the dispatcher as the queued render and clears the gate even on early return, so
    /// that scheduling is never stuck.
    /// </summary>
    private void RenderScheduledFrame()
    {
        if (IsDisposed ||
            Volatile.Read(ref _retireStarted) != 0)
        {
            Interlocked.Exchange(ref _renderPending, 0);
            return;
        }

        RecordRenderDelay(Stopwatch.GetTimestamp());
        // The version is read before presenting; if DisplayFrame bumped it during the present, for
        // example from 5 to 6, that call was coalesced by the still-set gate, so a new render is
        // queued here to show it.
        var observedVersion = Volatile.Read(ref _latestFrameVersion);
        PresentFrame();
        Interlocked.Exchange(ref _renderPending, 0);
        if (!IsDisposed &&
            Volatile.Read(ref _retireStarted) == 0 &&
            Volatile.Read(ref _latestFrameVersion) != observedVersion)
        {
            ScheduleRender(Stopwatch.GetTimestamp());
        }
    }

    /// <summary>
    /// Tracks only the worst delay between queueing and running, where a queue time of zero means
    /// nothing was ever scheduled.
    /// </summary>
    private void RecordRenderDelay(long renderedAtTicks)
    {
        var queuedAtTicks = Interlocked.Read(ref _renderQueuedAtTicks);
        if (queuedAtTicks <= 0)
        {
            return;
        }

        UpdateMax(ref _maxRenderDelayTicks, renderedAtTicks - queuedAtTicks);
    }

    private void InvalidateBitmap(InteropBitmap bitmap)
    {
        var startedTicks = Stopwatch.GetTimestamp();
        // Invalidate makes WPF re-read the shared memory section, and its cost is timed into the
        // totals and the maximum.
        bitmap.Invalidate();
        var elapsedTicks = Stopwatch.GetTimestamp() - startedTicks;
        Interlocked.Increment(ref _invalidateCalls);
        Interlocked.Add(ref _totalInvalidateTicks, elapsedTicks);
        UpdateMax(ref _maxInvalidateTicks, elapsedTicks);
    }

    /// <summary>
    /// Lock-free maximum that ignores non-positive values and retries the compare-exchange whenever
    /// another thread changed the target between the read and the write.
    /// </summary>
    private static void UpdateMax(ref long target, long value)
    {
        if (value <= 0)
        {
            return;
        }

        while (true)
        {
            var current = Interlocked.Read(ref target);
            if (value <= current)
            {
                return;
            }

            if (Interlocked.CompareExchange(
                ref target,
                value,
                current) == current)
            {
                return;
            }
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    ~SharedMemoryFramePresenter()
    {
        Dispose(disposing: false);
    }

    /// <summary>
    /// Runs once whatever the caller; managed teardown happens only from Dispose, while the mapping
    /// views are released on the finalizer path as well.
    /// </summary>
    private void Dispose(bool disposing)
    {
        if (Interlocked.CompareExchange(
            ref _disposeStarted,
            1,
            0) != 0)
        {
            return;
        }

        if (disposing)
        {
            StopPresentationClock();
            _jankMonitor?.Dispose();
            // Dispatcher-owned references are cleared on the dispatcher thread, either directly or
            // by handing the work to it.
            if (_dispatcher.CheckAccess())
            {
                CurrentSource = null;
                _bitmap = null;
                _source = null;
            }
            else
            {
                _dispatcher.TryInvoke(() =>
                {
                    CurrentSource = null;
                    _bitmap = null;
                    _source = null;
                });
            }
        }

        _metadataAccessor?.Dispose();
        _metadataMapping?.Dispose();
        _mapping?.Dispose();
    }
    /// <summary>
    /// Starts the frame source once, and only after polling was requested and the bitmap and source
    /// exist; this lets both the constructor callback and StartPolling call it in any order.
    /// </summary>
    private void TryStartPresentationClockCore()
    {
        if (IsDisposed ||
            Volatile.Read(ref _retireStarted) != 0 ||
            Volatile.Read(ref _pollStarted) == 0 ||
            _bitmap is null ||
            _source is null ||
            Interlocked.Exchange(ref _presentationClockStarted, 1) != 0)
        {
            return;
        }

        if (_presentationDriver ==
            FramePresentationDriver.FrameArrival)
        {
            _frameNotifications = SharedFrameNotifications.TrySubscribe(
                MemoryMapName,
                _frameAvailable,
                _logger,
                _sessionId,
                _openFrameReadyEvent,
                _watchdogInterval);

            // If no subscription can be made, the presenter falls back to the timer driver for the
            // rest of its life.
            if (_frameNotifications is null)
            {
                _presentationDriver =
                    FramePresentationDriver.LegacyDispatcherTimer;
            }
        }

        // Checked again because Dispose or Retire may have run while the subscription was being
        // set up, and in that case the new subscription is torn down at once.
        if (IsDisposed ||
            Volatile.Read(ref _retireStarted) != 0)
        {
            StopPresentationClockCore();
            return;
        }

        if (_presentationDriver ==
            FramePresentationDriver.LegacyDispatcherTimer)
        {
            _pollTimer?.Start();
        }
        else
        {
            // With notifications, one poll is done right away so that a frame published before
            // subscribing is shown without waiting for the next signal.
            PollLatestFrame(presentImmediately: true);
        }

        LogPresentationDriverStarted(
            _logger,
            _sessionId,
            _presentationDriver,
            null);
    }

    /// <summary>
    /// Stopping touches the timer, so the work is done on the dispatcher thread, either inline or
    /// handed to it.
    /// </summary>
    private void StopPresentationClock()
    {
        if (_dispatcher.CheckAccess())
        {
            StopPresentationClockCore();
        }
        else
        {
            _dispatcher.TryInvoke(StopPresentationClockCore);
        }
    }

    /// <summary>
    /// Because the started flag is never cleared, the clock can't be restarted after this, and
    /// removing the Tick handler also keeps a later timer Start from polling.
    /// </summary>
    private void StopPresentationClockCore()
    {
        _frameNotifications?.Dispose();
        _frameNotifications = null;

        if (_pollTimer is not null)
        {
            _pollTimer.Stop();
            _pollTimer.Tick -= PollLatestFrameFromTimer;
        }
    }

    internal bool IsDisposed => Volatile.Read(ref _disposeStarted) != 0;

    private void LogUnavailable(Exception ex, string phase)
    {
        _logger.Log(
            LogLevel.Warning,
            "FramePresenter",
            "Unavailable",
            _sessionId,
            null,
            "Video frame presenter was disabled.",
            ex,
            KeyValuePair.Create("phase", phase));
    }

    /// <summary>
    /// Exceptions that signal a broken process are not caught; everything else counts as a reason
    /// to disable only this presenter.
    /// </summary>
    private static bool IsRecoverable(Exception ex)
    {
        return ex is not OutOfMemoryException and
            not StackOverflowException and
            not AccessViolationException;
    }

    /// <summary>
    /// Converts Stopwatch ticks using Stopwatch.Frequency; for example, 160,000 ticks at a
    /// frequency of 10,000,000 gives 16 ms, and non-positive input gives zero.
    /// </summary>
    private static TimeSpan StopwatchTicksToTimeSpan(long ticks)
    {
        return ticks <= 0
            ? TimeSpan.Zero
            : TimeSpan.FromSeconds(
                (double)ticks / Stopwatch.Frequency);
    }

    private static double StopwatchTicksToMilliseconds(long ticks)
    {
        return ticks <= 0
            ? 0
            : ticks * 1000d / Stopwatch.Frequency;
    }
}
