/*
 * Gives the client a handle for one engine session. It forwards playback commands through the host
 * and folds engine events into local playback state: state, duration, volume, mute and an
 * interpolated position. It also swaps shared-memory frame presenters and mirrors as the video
 * format changes. Position is read from an anchor plus a stopwatch timestamp under _positionSync.
 * Presenter and mirror references change under _presentationSync, while Start and Dispose calls
 * run after the scope is left. A new format's presenter goes live at once when none exists;
 * otherwise it waits as pending until it yields a source, and the one it replaces is retired while
 * a consumer is registered or disposed otherwise.
 */
using System.Diagnostics;
using System.IO;
using Microsoft.Extensions.Logging;
using Unbroken.ValtaLor.MediaEngine.Protocol;
using Unbroken.ValtaLor.MediaEngine.WindowsClient.Presentation;
using EngineEvent = Unbroken.ValtaLor.MediaEngine.Protocol.MediaEngineEvent;

namespace Unbroken.ValtaLor.MediaEngine.WindowsClient;

/// <summary>
/// CloseAsync and Dispose share a one-shot guard, so only the first of them tears down presentation
/// and asks the host to close; every later call returns without doing anything.
/// </summary>
public sealed class MediaEngineSession :
    IDisposable
{
    readonly MediaEngineHost _host;
    /// <summary>
    /// Guards State, NaturalDuration and the three position-anchor fields when they change
    /// together, so Position never combines a new state with an old anchor.
    /// </summary>
    readonly Lock _positionSync = new();
    /// <summary>
    /// Guards the presenter and mirror references, the pending and retired lists, both formats and
    /// the two flags below; disposal and Start calls on these objects are made only after leaving
    /// this scope.
    /// </summary>
    readonly Lock _presentationSync = new();
    /// <summary>
    /// Old mirrors that were replaced while a presentation consumer was registered are retired, not
    /// disposed, and wait here until AcknowledgeFrameMirror, UnregisterPresentationConsumer or
    /// DisposePresenter disposes them.
    /// </summary>
    readonly List<SharedMemoryFrameMirror> _retiredFrameMirrors = [];
    /// <summary>
    /// Old presenters replaced while a consumer was registered wait here until
    /// AcknowledgeFramePresenter, UnregisterPresentationConsumer or DisposePresenter disposes them.
    /// </summary>
    readonly List<SharedMemoryFramePresenter> _retiredFramePresenters = [];
    /// <summary>
    /// Bound once by EnsureSafeFrameEnabled; every mirror is created against it, and a null value
    /// means no mirror is ever created.
    /// </summary>
    System.Windows.Threading.Dispatcher? _safeFrameDispatcher;
    /// <summary>
    /// Clone of the format that FramePresenter was built for; mirrors are created from it, so it is
    /// null whenever there is no current presenter.
    /// </summary>
    FormatChangedEvent? _currentFormat;
    /// <summary>
    /// Format that belongs to _pendingFramePresenter; it becomes _currentFormat when that presenter
    /// is promoted.
    /// </summary>
    FormatChangedEvent? _pendingFormat;
    /// <summary>
    /// Mirror built for a newer format that is not yet shown; PendingFrameMirrorSourceChanged
    /// promotes it to FrameMirror once it has a source.
    /// </summary>
    SharedMemoryFrameMirror? _pendingFrameMirror;
    /// <summary>
    /// Presenter for a newer format that polls in the background while the old presenter keeps
    /// displaying; it is promoted when it first produces a source.
    /// </summary>
    SharedMemoryFramePresenter? _pendingFramePresenter;
    /// <summary>
    /// True from the moment a presenter becomes current until the FormatChanged handlers have
    /// returned; while set, no mirror is created, so handlers see the new format before any mirror
    /// for it exists.
    /// </summary>
    bool _formatChangedNotificationPending;
    /// <summary>
    /// When true, a replaced presenter or mirror is retired and kept alive until the consumer
    /// acknowledges its successor; when false, it is disposed at once.
    /// </summary>
    bool _presentationConsumerRegistered;
    /// <summary>
    /// 0 while open; TryCloseLocal sets it to 1 with Interlocked.Exchange, and IsDisposed reads it.
    /// </summary>
    int _disposeStarted;
    /// <summary>
    /// Start of the metrics window. CompleteFormatActivation resets it, so DisplayedFramesPerSecond
    /// and the summary's elapsed time cover only the current presenter.
    /// </summary>
    long _metricsStartedTimestamp = Stopwatch.GetTimestamp();
    /// <summary>
    /// Stopwatch timestamp of the last summary that was claimed; it is advanced by compare-exchange
    /// so concurrent callers cannot both log one interval.
    /// </summary>
    long _lastFramePresentationSummaryTimestamp;
    /// <summary>
    /// Frame and gap totals as of the last summary; each summary subtracts these to get
    /// per-interval counts.
    /// </summary>
    long _lastSummaryDisplayedFrames;
    long _lastSummarySequenceGaps;
    /// <summary>
    /// GC baselines taken at construction and at each summary or format activation; the next
    /// summary reports the differences as per-interval allocation and collection counts.
    /// </summary>
    long _lastSummaryAllocatedBytes = GC.GetTotalAllocatedBytes();
    int _lastSummaryGen0Collections = GC.CollectionCount(0);
    int _lastSummaryGen1Collections = GC.CollectionCount(1);
    int _lastSummaryGen2Collections = GC.CollectionCount(2);
    /// <summary>
    /// Position model: while interpolating and Playing, position is _positionAnchor plus the time
    /// since _positionAnchorTimestamp, clamped to the duration; otherwise it is the anchor alone.
    /// </summary>
    TimeSpan _positionAnchor;
    long _positionAnchorTimestamp;
    bool _isPositionInterpolating;

    /// <summary>
    /// Sessions created without an explicit setting use hardware acceleration Off.
    /// </summary>
    internal MediaEngineSession(
        MediaEngineHost host,
        string sessionId) :
        this(
            host,
            sessionId,
            MediaEngineHardwareAcceleration.Off)
    {
    }

    internal MediaEngineSession(
        MediaEngineHost host,
        string sessionId,
        MediaEngineHardwareAcceleration hardwareAcceleration)
    {
        _host = host;
        SessionId = sessionId;
        HardwareAcceleration = hardwareAcceleration;

        // Both timestamps start at construction, so the first summary interval and the first
        // interpolated reading are measured from here.
        _lastFramePresentationSummaryTimestamp = _metricsStartedTimestamp;
        _positionAnchorTimestamp = _metricsStartedTimestamp;
    }

    public string SessionId { get; }

    public MediaEngineHardwareAcceleration HardwareAcceleration { get; }

    public MediaEnginePlaybackState State { get; private set; }

    /// <summary>
    /// True once a local close has begun or the engine reported Closed or Failed; a SessionClosed
    /// event alone does not set IsDisposed, but it does make the session stale.
    /// </summary>
    internal bool IsStale =>
        IsDisposed ||
        State is
            MediaEnginePlaybackState.Closed or
            MediaEnginePlaybackState.Failed;

    /// <summary>
    /// Computed on every read, so a playing session returns a value that keeps advancing without
    /// any new engine events.
    /// </summary>
    public TimeSpan Position
    {
        get
        {
            return GetPosition();
        }
    }

    /// <summary>
    /// Stays zero until MediaOpened or StatusChanged supplies a duration; zero means ClampPosition
    /// applies no upper bound.
    /// </summary>
    public TimeSpan NaturalDuration { get; private set; }

    public bool IsMuted { get; private set; }

    /// <summary>
    /// Holds the last value sent or reported; SetVolumeAsync sets it before the command is sent,
    /// and the next StatusChanged replaces it with the engine's value.
    /// </summary>
    public int Volume { get; private set; } = 100;

    internal SharedMemoryFramePresenter? FramePresenter { get; private set; }

    internal SharedMemoryFrameMirror? FrameMirror { get; private set; }

    /// <summary>
    /// Null until a mirror exists and has published a source; it follows whichever mirror is
    /// current.
    /// </summary>
    internal System.Windows.Media.ImageSource? SafeFrameSource =>
        FrameMirror?.CurrentSource;

    internal event EventHandler? SafeFrameSourceChanged;

    /// <summary>
    /// False when there is no presenter.
    /// </summary>
    internal bool IsUsingSharedMemoryPolling =>
        FramePresenter?.IsPollingLatestFrame ?? false;

    /// <summary>
    /// Counts come from the current presenter, so after a format change they reflect the new
    /// presenter only; with no presenter the value is 0.
    /// </summary>
    public long DisplayedFrames =>
        FramePresenter?.PresentedFrames ?? 0;

    public long FrameSequenceGaps =>
        FramePresenter?.PollSequenceGaps ?? 0;

    public TimeSpan LastFrameAge =>
        FramePresenter?.LastPolledFrameAge ?? TimeSpan.Zero;

    /// <summary>
    /// Average over the metrics window since the last format activation; for example, 300 frames
    /// over 10 s gives 30.
    /// </summary>
    public double DisplayedFramesPerSecond
    {
        get
        {
            // The 0.001 s floor keeps the division finite when it is read right after the window
            // starts.
            var elapsed = Math.Max(
                0.001,
                Stopwatch.GetElapsedTime(_metricsStartedTimestamp).TotalSeconds);

            return DisplayedFrames / elapsed;
        }
    }

    public event EventHandler? FormatChanged;

    public event EventHandler? StatusChanged;

    public event EventHandler? PlaybackStarted;

    public event EventHandler? PlaybackEnded;

    public event EventHandler<MediaEnginePlaybackFailedEventArgs>?
        PlaybackFailed;

    public event EventHandler<MediaEngineMetadataChangedEventArgs>?
        MetadataChanged;

    /// <summary>
    /// Binds the safe-frame dispatcher and creates a mirror if a format is already active;
    /// otherwise StartPendingFrameMirror creates one after the next activation. Repeated calls with
    /// the same dispatcher create nothing new, because TryCreateFrameMirrorCore returns null while
    /// a mirror exists.
    /// </summary>
    internal void EnsureSafeFrameEnabled(
        System.Windows.Threading.Dispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);

        SharedMemoryFrameMirror? mirrorToStart;
        using (_presentationSync.EnterScope())
        {
            // After a local close this silently does nothing, so no mirror can outlive teardown.
            if (IsDisposed)
            {
                return;
            }

            // Existing and future mirrors are created against the first dispatcher, so binding a
            // second one is refused.
            if (_safeFrameDispatcher != null &&
                !ReferenceEquals(_safeFrameDispatcher, dispatcher))
            {
                throw new InvalidOperationException(
                    "Safe frame mirroring is already bound to a different dispatcher.");
            }

            _safeFrameDispatcher = dispatcher;
            mirrorToStart = TryCreateFrameMirrorCore();
        }

        // The mirror is installed inside the lock but started only here, after the scope is left.
        mirrorToStart?.Start();
    }

    /// <summary>
    /// The position is reset to zero only after the open command has been sent without throwing; a
    /// failed send leaves the old anchor in place.
    /// </summary>
    public async Task OpenAsync(
        string source,
        bool autoPlay,
        CancellationToken cancellationToken = default)
    {
        await _host
            .SendSessionCommandAsync(
                SessionId,
                MediaEngineCommands.Open(source, autoPlay),
                cancellationToken)
            .ConfigureAwait(false);

        ReanchorPosition(TimeSpan.Zero, isInterpolating: false);
    }

    public Task PlayAsync(
        CancellationToken cancellationToken = default)
    {
        return _host.SendSessionCommandAsync(
            SessionId,
            MediaEngineCommands.Play(),
            cancellationToken);
    }

    public Task PauseAsync(
        CancellationToken cancellationToken = default)
    {
        return _host.SendSessionCommandAsync(
            SessionId,
            MediaEngineCommands.Pause(),
            cancellationToken);
    }

    public Task StopAsync(
        CancellationToken cancellationToken = default)
    {
        return _host.SendSessionCommandAsync(
            SessionId,
            MediaEngineCommands.Stop(),
            cancellationToken);
    }

    /// <summary>
    /// The anchor moves at once and is rolled back if the command fails; see SeekCoreAsync.
    /// </summary>
    public Task SeekAsync(
        TimeSpan position,
        CancellationToken cancellationToken = default)
    {
        return SeekCoreAsync(position, cancellationToken);
    }

    public Task SetVolumeAsync(
        int volume,
        CancellationToken cancellationToken = default)
    {
        // Out-of-range input is clamped before it is stored and sent; 150 becomes 100 and -5
        // becomes 0. The stored value is not reverted if the send fails.
        Volume = Math.Clamp(volume, 0, 100);

        return _host.SendSessionCommandAsync(
            SessionId,
            MediaEngineCommands.SetVolume(Volume),
            cancellationToken);
    }

    public Task SetMuteAsync(
        bool isMuted,
        CancellationToken cancellationToken = default)
    {
        // Stored before sending and not reverted if the send fails; a later StatusChanged
        // overwrites it with the engine's value.
        IsMuted = isMuted;

        return _host.SendSessionCommandAsync(
            SessionId,
            MediaEngineCommands.SetMute(isMuted),
            cancellationToken);
    }

    /// <summary>
    /// Looping is not tracked locally; only the command is sent.
    /// </summary>
    public Task SetLoopAsync(
        bool isLooping,
        CancellationToken cancellationToken = default)
    {
        return _host.SendSessionCommandAsync(
            SessionId,
            MediaEngineCommands.SetLoop(isLooping),
            cancellationToken);
    }

    /// <summary>
    /// Raises StatusChanged for the local close, then asks the host to close the session. If the
    /// session is already closing, it returns a completed task and nothing is sent.
    /// </summary>
    public Task CloseAsync(CancellationToken cancellationToken = default)
    {
        if (!TryCloseLocal("CloseRequested", raiseStatusChanged: true))
        {
            return Task.CompletedTask;
        }

        return _host.CloseSessionAsync(this, cancellationToken);
    }

    /// <summary>
    /// Closes without raising StatusChanged. It then waits synchronously for the host to close the
    /// session, swallowing the exception types caught below.
    /// </summary>
    public void Dispose()
    {
        if (!TryCloseLocal("DisposeRequested", raiseStatusChanged: false))
        {
            return;
        }

        try
        {
            // Dispose cannot await, so the close is blocked on here; any exception type not listed
            // below still propagates out of Dispose.
            _host
                .CloseSessionAsync(this, CancellationToken.None)
                .GetAwaiter()
                .GetResult();
        }
        catch (IOException)
        {
            // The host may already have disposed its local pipe state.
        }
        catch (ObjectDisposedException)
        {
            // The host or session may already be disposed.
        }
        catch (InvalidOperationException)
        {
            // The host can be disposed between lifecycle checks while this
            // session explicitly closes itself.
        }
        catch (OperationCanceledException)
        {
            // Host shutdown can cancel the local close request after this
            // session's local presentation resources have already been closed.
        }
    }

    /// <summary>
    /// Applies one engine event to this session. Events that carry a payload require it, and a
    /// missing payload throws InvalidDataException, as do worker-level events and unknown payload
    /// cases.
    /// </summary>
    internal void HandleEvent(EngineEvent engineEvent)
    {
        switch (engineEvent.PayloadCase)
        {
            case EngineEvent.PayloadOneofCase.SessionCreated:
                // A new session starts Empty at position zero, with the anchor frozen.
                SetAnchoredState(
                    MediaEnginePlaybackState.Empty,
                    TimeSpan.Zero,
                    isInterpolating: false);
                Log.SessionCreated(_host.Logger, SessionId);
                StatusChanged?.Invoke(this, EventArgs.Empty);
                break;

            case EngineEvent.PayloadOneofCase.MediaOpened:
                var mediaOpened = RequirePayload(
                    engineEvent.MediaOpened,
                    engineEvent.PayloadCase);
                // Duration, state and anchor change under one lock so a concurrent Position read
                // never sees Open with an old anchor. The duration is set first, so the reanchor
                // clamps against the new value.
                lock (_positionSync)
                {
                    // Negative durations are floored to zero, which ClampPosition treats as
                    // unknown.
                    NaturalDuration = TimeSpan.FromMilliseconds(
                        Math.Max(0, mediaOpened.DurationMilliseconds));

                    State = MediaEnginePlaybackState.Open;

                    ReanchorPositionCore(
                        TimeSpan.Zero,
                        Stopwatch.GetTimestamp(),
                        isInterpolating: false);
                }
                Log.MediaOpened(_host.Logger, SessionId, NaturalDuration);
                StatusChanged?.Invoke(this, EventArgs.Empty);
                break;

            case EngineEvent.PayloadOneofCase.FormatChanged:
                ApplyFormatChanged(RequirePayload(
                    engineEvent.FormatChanged,
                    engineEvent.PayloadCase));
                break;

            case EngineEvent.PayloadOneofCase.StatusChanged:
                ApplyStatusChanged(RequirePayload(
                    engineEvent.StatusChanged,
                    engineEvent.PayloadCase));
                break;

            case EngineEvent.PayloadOneofCase.PlaybackStarted:
                // Before this the state is not Playing, so the computed position is the frozen
                // anchor; interpolation starts from that value at this instant.
                SetStateAndReanchorAtCurrentPosition(
                    MediaEnginePlaybackState.Playing,
                    isInterpolating: true);
                Log.PlaybackStarted(_host.Logger, SessionId);
                PlaybackStarted?.Invoke(this, EventArgs.Empty);
                StatusChanged?.Invoke(this, EventArgs.Empty);
                break;

            case EngineEvent.PayloadOneofCase.PlaybackEnded:
                // The position is computed while the state is still Playing, so the time played up
                // to this event is kept when the anchor freezes.
                SetStateAndReanchorAtCurrentPosition(
                    MediaEnginePlaybackState.Ended,
                    isInterpolating: false);
                Log.PlaybackEnded(_host.Logger, SessionId);
                PlaybackEnded?.Invoke(this, EventArgs.Empty);
                StatusChanged?.Invoke(this, EventArgs.Empty);
                break;

            case EngineEvent.PayloadOneofCase.PlaybackFailed:
                Fail(RequirePayload(
                    engineEvent.PlaybackFailed,
                    engineEvent.PayloadCase).ErrorMessage);
                break;

            case EngineEvent.PayloadOneofCase.MediaMetadataChanged:
                ApplyMetadataChanged(RequirePayload(
                    engineEvent.MediaMetadataChanged,
                    engineEvent.PayloadCase));
                break;

            case EngineEvent.PayloadOneofCase.SessionClosed:
                // The engine has closed the session; the position freezes and presentation is torn
                // down. _disposeStarted stays 0, so a later Dispose still runs its local close and
                // host request.
                SetStateAndReanchorAtCurrentPosition(
                    MediaEnginePlaybackState.Closed,
                    isInterpolating: false);
                Log.SessionClosed(_host.Logger, SessionId);
                DisposePresenter();
                StatusChanged?.Invoke(this, EventArgs.Empty);
                break;

            // Worker-level events belong to the host, so reaching a session with one is treated as
            // corrupt data.
            case EngineEvent.PayloadOneofCase.WorkerReady:
            case EngineEvent.PayloadOneofCase.WorkerError:
                throw new InvalidDataException(
                    $"Media engine event '{engineEvent.PayloadCase}' is " +
                    "not a session event.");

            case EngineEvent.PayloadOneofCase.None:
            default:
                throw new InvalidDataException(
                    $"Unsupported media engine event payload " +
                    $"'{engineEvent.PayloadCase}'.");
        }
    }

    /// <summary>
    /// Marks the session Failed and tears down presentation before the events are raised, so
    /// PlaybackFailed and StatusChanged handlers already see no presenter or safe-frame source.
    /// </summary>
    internal void Fail(string reason)
    {
        SetStateAndReanchorAtCurrentPosition(
            MediaEnginePlaybackState.Failed,
            isInterpolating: false);

        DisposePresenter();
        Log.Failed(_host.Logger, SessionId, reason);

        PlaybackFailed?.Invoke(
            this,
            new MediaEnginePlaybackFailedEventArgs(reason));

        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Builds the presenter outside the lock; if the mapping cannot be opened, nothing changes and
    /// the old presenter keeps running. The first presenter becomes current at once, while any
    /// later one waits as pending until PendingFramePresenterSourceChanged promotes it.
    /// </summary>
    void ApplyFormatChanged(FormatChangedEvent format)
    {
        var presenter = TryCreateFramePresenter(format);

        if (presenter is null)
        {
            return;
        }

        Log.FormatChanged(_host.Logger, SessionId, format);

        SharedMemoryFramePresenter? presenterToDispose = null;
        var immediateActivation = false;

        using (_presentationSync.EnterScope())
        {
            // The session closed while the presenter was being built, so the new presenter is
            // dropped here instead of being published.
            if (IsDisposed)
            {
                presenter.Dispose();
                return;
            }

            if (FramePresenter is null)
            {
                // A clone is stored, so _currentFormat does not share the event message object.
                _currentFormat = format.Clone();
                // Set before FramePresenter is published, so no mirror is created for this format
                // until CompleteFormatActivation has raised FormatChanged.
                _formatChangedNotificationPending = true;
                FramePresenter = presenter;
                immediateActivation = true;
            }
            else
            {
                // A pending presenter that never produced a source is superseded by this newer
                // format; it is unsubscribed here and disposed after the lock.
                presenterToDispose = _pendingFramePresenter;
                if (presenterToDispose != null)
                {
                    presenterToDispose.SourceChanged -=
                        PendingFramePresenterSourceChanged;
                }
                _pendingFormat = format.Clone();
                _pendingFramePresenter = presenter;
                // Subscribed inside the lock, so promotion can be triggered only while this
                // presenter is still the pending one.
                presenter.SourceChanged +=
                    PendingFramePresenterSourceChanged;
            }
        }

        // Disposed only after the lock is released.
        presenterToDispose?.Dispose();

        if (!immediateActivation)
        {
            // A pending presenter polls in the background so it can produce its first source while
            // the current one keeps displaying.
            presenter.StartPolling();
            return;
        }

        CompleteFormatActivation(presenter);
    }

    /// <summary>
    /// Promotes the pending presenter once it has a source. The first check skips stale senders
    /// before the forced summary is logged, so the old presenter's final counts are recorded while
    /// DisplayedFrames still reads it. The second check repeats because the lock was released in
    /// between.
    /// </summary>
    void PendingFramePresenterSourceChanged(object? sender, EventArgs e)
    {
        if (sender is not SharedMemoryFramePresenter presenter ||
            presenter.CurrentSource is null)
        {
            return;
        }

        using (_presentationSync.EnterScope())
        {
            if (!ReferenceEquals(_pendingFramePresenter, presenter) ||
                IsDisposed)
            {
                return;
            }
        }

        // Forced so the old presenter's last partial interval is logged before its counters stop
        // being read.
        LogFramePresentationSummaryIfDue(
            DisplayedFrames,
            force: true);

        SharedMemoryFramePresenter? oldPresenter;
        var retireOldPresenter = false;
        using (_presentationSync.EnterScope())
        {
            if (!ReferenceEquals(_pendingFramePresenter, presenter) ||
                IsDisposed)
            {
                return;
            }

            // Unsubscribed so that later source changes of the now-current presenter are not taken
            // as further promotions.
            presenter.SourceChanged -=
                PendingFramePresenterSourceChanged;
            oldPresenter = FramePresenter;
            if (oldPresenter is not null)
            {
                // While a consumer is registered it may still be drawing from the old presenter,
                // so the old one is retired and freed only on acknowledgement.
                retireOldPresenter = _presentationConsumerRegistered;
                if (retireOldPresenter)
                {
                    _retiredFramePresenters.Add(oldPresenter);
                }
            }
            FramePresenter = presenter;
            _currentFormat = _pendingFormat;
            _pendingFramePresenter = null;
            _pendingFormat = null;
            // Blocks mirror creation for the new format until CompleteFormatActivation has raised
            // FormatChanged.
            _formatChangedNotificationPending = true;
        }

        if (retireOldPresenter)
        {
            // Retire and Dispose run outside the lock.
            oldPresenter?.Retire();
        }
        else
        {
            oldPresenter?.Dispose();
        }

        CompleteFormatActivation(presenter);
    }

    /// <summary>
    /// Starts a fresh metrics window for the activated presenter, raises FormatChanged, starts
    /// polling if the presenter is still current, and then creates the mirror for the new format.
    /// </summary>
    void CompleteFormatActivation(SharedMemoryFramePresenter presenter)
    {
        _metricsStartedTimestamp = Stopwatch.GetTimestamp();
        _lastFramePresentationSummaryTimestamp = _metricsStartedTimestamp;
        // Totals come from the new presenter now, so the interval baselines start from zero again.
        Interlocked.Exchange(ref _lastSummaryDisplayedFrames, 0);
        Interlocked.Exchange(ref _lastSummarySequenceGaps, 0);
        ResetRuntimeSummaryCounters();

        try
        {
            FormatChanged?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            // The flag is cleared in finally, so a handler that throws does not leave mirror
            // creation blocked.
            using (_presentationSync.EnterScope())
            {
                _formatChangedNotificationPending = false;
            }
        }

        // A FormatChanged handler or a concurrent event may have replaced or torn down the
        // presenter, so only the still-current one is started.
        if (ReferenceEquals(FramePresenter, presenter))
        {
            presenter.StartPolling();
        }

        StartPendingFrameMirror();
    }

    /// <summary>
    /// Called when the consumer has switched to presenter. Only an acknowledgement of the current
    /// presenter frees the retired ones; an acknowledgement of an outdated presenter is ignored.
    /// </summary>
    internal void AcknowledgeFramePresenter(
        SharedMemoryFramePresenter presenter)
    {
        ArgumentNullException.ThrowIfNull(presenter);

        SharedMemoryFramePresenter[] retiredPresenters;
        using (_presentationSync.EnterScope())
        {
            if (!ReferenceEquals(FramePresenter, presenter))
            {
                return;
            }

            retiredPresenters = _retiredFramePresenters.ToArray();
            _retiredFramePresenters.Clear();
        }

        foreach (var retiredPresenter in retiredPresenters)
        {
            retiredPresenter.Dispose();
        }
    }

    /// <summary>
    /// The presentation driver follows the host's frame-ready notification setting. IO and access
    /// errors while opening the mapping are logged as warnings and yield null; other exceptions
    /// propagate to HandleEvent.
    /// </summary>
    SharedMemoryFramePresenter? TryCreateFramePresenter(
        FormatChangedEvent format)
    {
        try
        {
            return new SharedMemoryFramePresenter(
                format,
                _host.Logger,
                SessionId,
                SharedMemoryFramePresenter.ResolvePresentationDriver(
                    _host.UseFrameReadyNotificationsForVideoFrames));
        }
        catch (IOException e)
        {
            Log.FormatChangedMappingUnavailable(
                _host.Logger,
                SessionId,
                format,
                e);
        }
        catch (UnauthorizedAccessException e)
        {
            Log.FormatChangedMappingUnavailable(
                _host.Logger,
                SessionId,
                format,
                e);
        }

        return null;
    }

    /// <summary>
    /// Gated on Information logging. Unforced calls log at most once per
    /// FramePresentationSummaryInterval; forced calls ignore the interval but still claim it.
    /// </summary>
    void LogFramePresentationSummaryIfDue(
        long displayedFrames,
        bool force = false)
    {
        if (!Log.IsFramePresentationSummaryEnabled(_host.Logger))
        {
            return;
        }

        var timestamp = Stopwatch.GetTimestamp();

        var previousTimestamp = Interlocked.Read(
            in _lastFramePresentationSummaryTimestamp);
        var timeSinceLastLog = Stopwatch.GetElapsedTime(
            previousTimestamp,
            timestamp);
        // For example, with the 5 s interval a status event 3 s after the last summary returns
        // here, and one 6 s after it logs.
        if (!force &&
            timeSinceLastLog < FramePresentationSummaryInterval)
        {
            return;
        }

        // Compare-exchange lets only one of several concurrent callers claim the interval; the
        // losers return without touching the counters.
        if (Interlocked.CompareExchange(
                ref _lastFramePresentationSummaryTimestamp,
                timestamp,
                previousTimestamp) != previousTimestamp)
        {
            return;
        }

        var presenter = FramePresenter;
        // Per-interval presenter counters are read and zeroed together; with no presenter the
        // default value is used.
        var presenterDiagnostics = presenter?
            .SnapshotAndResetDiagnostics() ??
            default;

        var sequenceGaps = FrameSequenceGaps;
        // Exchange stores the new total and returns the old one; for example, previous 1200 and
        // now 1350 gives 150 frames in this interval.
        var displayedFramesInInterval = displayedFrames -
            Interlocked.Exchange(
                ref _lastSummaryDisplayedFrames,
                displayedFrames);
        var sequenceGapsInInterval = sequenceGaps -
            Interlocked.Exchange(
                ref _lastSummarySequenceGaps,
                sequenceGaps);
        // A forced call with nothing new returns here, but it has already advanced the timestamp
        // and the frame and gap baselines.
        if (force &&
            displayedFramesInInterval == 0 &&
            presenterDiagnostics.IsEmpty)
        {
            return;
        }

        var runtimeDiagnostics = SnapshotAndResetRuntimeDiagnostics();
        var elapsed = Stopwatch.GetElapsedTime(
            _metricsStartedTimestamp,
            timestamp);

        Log.FramePresentationSummary(
            _host.Logger,
            SessionId,
            timeSinceLastLog,
            State,
            displayedFramesInInterval,
            displayedFrames,
            elapsed,
            sequenceGaps,
            sequenceGapsInInterval,
            LastFrameAge,
            presenter is not null,
            presenterDiagnostics,
            runtimeDiagnostics);
    }

    /// <summary>
    /// Reads the current GC totals and swaps them into the baselines; the returned values are the
    /// growth since the previous summary or reset, for example 8 collections now against 5 before
    /// gives 3.
    /// </summary>
    RuntimeDiagnostics SnapshotAndResetRuntimeDiagnostics()
    {
        var allocatedBytes = GC.GetTotalAllocatedBytes();
        var gen0Collections = GC.CollectionCount(0);
        var gen1Collections = GC.CollectionCount(1);
        var gen2Collections = GC.CollectionCount(2);

        return new RuntimeDiagnostics(
            allocatedBytes -
                Interlocked.Exchange(
                    ref _lastSummaryAllocatedBytes,
                    allocatedBytes),
            gen0Collections -
                Interlocked.Exchange(
                    ref _lastSummaryGen0Collections,
                    gen0Collections),
            gen1Collections -
                Interlocked.Exchange(
                    ref _lastSummaryGen1Collections,
                    gen1Collections),
            gen2Collections -
                Interlocked.Exchange(
                    ref _lastSummaryGen2Collections,
                    gen2Collections));
    }

    /// <summary>
    /// Moves the GC baselines to now without logging, so the first summary after a format
    /// activation counts from the activation.
    /// </summary>
    void ResetRuntimeSummaryCounters()
    {
        Interlocked.Exchange(
            ref _lastSummaryAllocatedBytes,
            GC.GetTotalAllocatedBytes());
        Interlocked.Exchange(
            ref _lastSummaryGen0Collections,
            GC.CollectionCount(0));
        Interlocked.Exchange(
            ref _lastSummaryGen1Collections,
            GC.CollectionCount(1));
        Interlocked.Exchange(
            ref _lastSummaryGen2Collections,
            GC.CollectionCount(2));
    }

    /// <summary>
    /// Applies the engine's full status snapshot. State, duration and position change together, and
    /// the position interpolates only while Playing. Volume and mute overwrite the values set
    /// locally, a due summary may be logged, and StatusChanged is raised.
    /// </summary>
    void ApplyStatusChanged(StatusChangedEvent status)
    {
        var state = MediaEnginePlaybackStateMapper.FromContract(status.State);

        lock (_positionSync)
        {
            State = state;
            // The duration is set before the reanchor so the new position is clamped against it;
            // negative values from the engine are floored to zero.
            NaturalDuration = TimeSpan.FromMilliseconds(
                Math.Max(0, status.DurationMilliseconds));
            ReanchorPositionCore(
                TimeSpan.FromMilliseconds(
                    Math.Max(0, status.PositionMilliseconds)),
                Stopwatch.GetTimestamp(),
                isInterpolating: state == MediaEnginePlaybackState.Playing);
        }

        Volume = status.Volume;
        IsMuted = status.IsMuted;

        LogFramePresentationSummaryIfDue(
            DisplayedFrames,
            force: false);

        StatusChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Passes the metadata fields straight to handlers; nothing is stored on the session.
    /// </summary>
    void ApplyMetadataChanged(MediaMetadataChangedEvent metadata)
    {
        Log.MetadataChanged(_host.Logger, SessionId);

        MetadataChanged?.Invoke(
            this,
            new MediaEngineMetadataChangedEventArgs(
                metadata.Title,
                metadata.Artist,
                metadata.Album,
                metadata.ArtworkUrl));
    }

    /// <summary>
    /// Logs a forced summary while the presenter is still attached, then detaches every mirror,
    /// presenter, format and list entry under the lock and disposes them outside it. A second call
    /// finds nothing left to dispose.
    /// </summary>
    void DisposePresenter()
    {
        LogFramePresentationSummaryIfDue(DisplayedFrames, force: true);

        SharedMemoryFrameMirror? mirror;
        SharedMemoryFrameMirror? pendingMirror;
        SharedMemoryFrameMirror[] retiredMirrors;
        SharedMemoryFramePresenter? presenter;
        SharedMemoryFramePresenter? pendingPresenter;
        SharedMemoryFramePresenter[] retiredPresenters;

        using (_presentationSync.EnterScope())
        {
            _currentFormat = null;
            _pendingFormat = null;
            _formatChangedNotificationPending = false;
            // Clearing registration here means a consumer must register again before replacements
            // are retired rather than disposed.
            _presentationConsumerRegistered = false;
            mirror = FrameMirror;
            FrameMirror = null;
            pendingMirror = _pendingFrameMirror;
            _pendingFrameMirror = null;
            retiredMirrors = _retiredFrameMirrors.ToArray();
            _retiredFrameMirrors.Clear();
            presenter = FramePresenter;
            FramePresenter = null;
            pendingPresenter = _pendingFramePresenter;
            _pendingFramePresenter = null;
            retiredPresenters = _retiredFramePresenters.ToArray();
            _retiredFramePresenters.Clear();
        }

        if (mirror is not null)
        {
            // Handlers are removed before disposal so a late source change cannot republish a
            // mirror being torn down.
            mirror.SourceChanged -= FrameMirrorSourceChanged;
            mirror.Dispose();
        }

        if (pendingMirror is not null)
        {
            pendingMirror.SourceChanged -= PendingFrameMirrorSourceChanged;
            pendingMirror.Dispose();
        }

        // Retired mirrors were already unsubscribed when they were retired, so they are only
        // disposed.
        foreach (var retiredMirror in retiredMirrors)
        {
            retiredMirror.Dispose();
        }

        presenter?.Dispose();
        if (pendingPresenter is not null)
        {
            pendingPresenter.SourceChanged -= PendingFramePresenterSourceChanged;
            pendingPresenter.Dispose();
        }

        foreach (var retiredPresenter in retiredPresenters)
        {
            retiredPresenter.Dispose();
        }
    }

    /// <summary>
    /// Creates the current mirror directly when none exists. Otherwise it builds a pending mirror
    /// for the new format, which PendingFrameMirrorSourceChanged promotes once it has a source.
    /// Creation and Start are split across the lock as in EnsureSafeFrameEnabled.
    /// </summary>
    void StartPendingFrameMirror()
    {
        SharedMemoryFrameMirror? mirror;
        SharedMemoryFrameMirror? oldPendingMirror = null;
        using (_presentationSync.EnterScope())
        {
            if (FrameMirror is null)
            {
                mirror = TryCreateFrameMirrorCore();
            }
            else
            {
                // A lazily-bound safe-frame consumer can be reprojected before
                // the post-ready format notification and dispatcher-inline
                // ready delivery have both completed. That notification
                // records the current mapping for activation; having it create
                // a second pending mirror here would reorder source
                // transitions and can zero the extraction decision left by the
                // attach-time mirror. Let the pending format remain the single
                // mirror publication point until both notifications complete.
                if (IsDisposed ||
                    _formatChangedNotificationPending ||
                    _currentFormat is null ||
                    _safeFrameDispatcher is null)
                {
                    mirror = null;
                }
                else
                {
                    mirror = SharedMemoryFrameMirror.TryCreate(
                        _currentFormat,
                        _safeFrameDispatcher,
                        _host.Logger,
                        SessionId);
                    if (mirror is not null)
                    {
                        // An older pending mirror that never produced a source is superseded; it
                        // is unsubscribed here and disposed after the lock.
                        oldPendingMirror = _pendingFrameMirror;
                        if (oldPendingMirror is not null)
                        {
                            oldPendingMirror.SourceChanged -=
                                PendingFrameMirrorSourceChanged;
                        }
                        mirror.SourceChanged +=
                            PendingFrameMirrorSourceChanged;
                        _pendingFrameMirror = mirror;
                    }
                }
            }
        }

        oldPendingMirror?.Dispose();
        // Started only after any superseded pending mirror has been disposed.
        mirror?.Start();
    }

    /// <summary>
    /// Only one consumer may be registered at a time; a second registration throws until
    /// UnregisterPresentationConsumer is called.
    /// </summary>
    internal void RegisterPresentationConsumer()
    {
        using (_presentationSync.EnterScope())
        {
            if (_presentationConsumerRegistered)
            {
                throw new InvalidOperationException(
                    "A presentation consumer is already registered for this session.");
            }

            // After a local close the registration is not recorded, so replacements keep being
            // disposed at once and a later call does not throw.
            _presentationConsumerRegistered = !IsDisposed;
        }
    }

    /// <summary>
    /// Clears registration and frees everything that was held back for the consumer; from now on
    /// replaced presenters and mirrors are disposed immediately.
    /// </summary>
    internal void UnregisterPresentationConsumer()
    {
        SharedMemoryFrameMirror[] mirrors;
        SharedMemoryFramePresenter[] presenters;
        using (_presentationSync.EnterScope())
        {
            _presentationConsumerRegistered = false;
            mirrors = _retiredFrameMirrors.ToArray();
            _retiredFrameMirrors.Clear();
            presenters = _retiredFramePresenters.ToArray();
            _retiredFramePresenters.Clear();
        }

        foreach (var mirror in mirrors)
        {
            mirror.Dispose();
        }

        foreach (var presenter in presenters)
        {
            presenter.Dispose();
        }
    }

    /// <summary>
    /// Caller must hold _presentationSync. It returns null when closed, during a format
    /// notification, when any mirror already exists, or without a format or dispatcher. A created
    /// mirror is installed as current but not started; the caller starts it after leaving the lock.
    /// </summary>
    SharedMemoryFrameMirror? TryCreateFrameMirrorCore()
    {
        if (IsDisposed ||
            _formatChangedNotificationPending ||
            FrameMirror is not null ||
            _pendingFrameMirror is not null ||
            _currentFormat is null ||
            _safeFrameDispatcher is null)
        {
            return null;
        }

        var mirror = SharedMemoryFrameMirror.TryCreate(
            _currentFormat,
            _safeFrameDispatcher,
            _host.Logger,
            SessionId);
        if (mirror is null)
        {
            return null;
        }

        // Subscribed before the mirror is published; Start has not run yet, so no source event can
        // be missed.
        mirror.SourceChanged += FrameMirrorSourceChanged;
        FrameMirror = mirror;
        return mirror;
    }

    void FrameMirrorSourceChanged(object? sender, EventArgs e)
    {
        // Events from retired or superseded mirrors are ignored; only the current mirror raises
        // SafeFrameSourceChanged.
        if (ReferenceEquals(sender, FrameMirror))
        {
            SafeFrameSourceChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Promotes the pending mirror once it has a source. Its handler is switched to
    /// FrameMirrorSourceChanged inside the lock so its later changes are forwarded as
    /// current-mirror events, and SafeFrameSourceChanged is raised after the swap.
    /// </summary>
    void PendingFrameMirrorSourceChanged(object? sender, EventArgs e)
    {
        if (sender is not SharedMemoryFrameMirror mirror ||
            mirror.CurrentSource is null)
        {
            return;
        }

        SharedMemoryFrameMirror? oldMirror;
        var retireOldMirror = false;
        using (_presentationSync.EnterScope())
        {
            // The mirror may have been superseded or torn down since its event was raised, so the
            // sender is checked against the pending slot under the lock.
            if (!ReferenceEquals(_pendingFrameMirror, mirror) || IsDisposed)
            {
                return;
            }

            mirror.SourceChanged -= PendingFrameMirrorSourceChanged;
            mirror.SourceChanged += FrameMirrorSourceChanged;
            oldMirror = FrameMirror;
            if (oldMirror is not null)
            {
                // The old mirror is unsubscribed before it is retired, so it can no longer raise
                // SafeFrameSourceChanged.
                oldMirror.SourceChanged -= FrameMirrorSourceChanged;
                retireOldMirror = _presentationConsumerRegistered;
                if (retireOldMirror)
                {
                    _retiredFrameMirrors.Add(oldMirror);
                }
            }

            FrameMirror = mirror;
            _pendingFrameMirror = null;
        }

        if (retireOldMirror)
        {
            oldMirror?.Retire();
        }
        else
        {
            oldMirror?.Dispose();
        }

        SafeFrameSourceChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Called when the consumer has switched to mirror. Only an acknowledgement of the current
    /// mirror frees the retired ones; an outdated one is ignored.
    /// </summary>
    internal void AcknowledgeFrameMirror(SharedMemoryFrameMirror mirror)
    {
        ArgumentNullException.ThrowIfNull(mirror);

        SharedMemoryFrameMirror[] retiredMirrors;
        using (_presentationSync.EnterScope())
        {
            if (!ReferenceEquals(FrameMirror, mirror))
            {
                return;
            }

            retiredMirrors = _retiredFrameMirrors.ToArray();
            _retiredFrameMirrors.Clear();
        }

        foreach (var retiredMirror in retiredMirrors)
        {
            retiredMirror.Dispose();
        }
    }

    /// <summary>
    /// Exchange returns the previous flag, so when Close and Dispose race, exactly one caller sees
    /// 0 and continues. Presentation is torn down before the state becomes Closed, so the forced
    /// summary still reports the earlier state.
    /// </summary>
    bool TryCloseLocal(string eventName, bool raiseStatusChanged)
    {
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
        {
            return false;
        }

        Log.LocalLifecycleEvent(_host.Logger, SessionId, eventName);
        DisposePresenter();
        SetStateAndReanchorAtCurrentPosition(
            MediaEnginePlaybackState.Closed,
            isInterpolating: false);
        if (raiseStatusChanged)
        {
            StatusChanged?.Invoke(this, EventArgs.Empty);
        }

        return true;
    }

    /// <summary>
    /// Takes the lock so the state and the three anchor fields are read as one consistent set.
    /// </summary>
    TimeSpan GetPosition()
    {
        lock (_positionSync)
        {
            return GetPositionCore(Stopwatch.GetTimestamp());
        }
    }

    /// <summary>
    /// Caller must hold _positionSync. For example, an anchor of 10 s set 2.5 s ago while Playing
    /// gives 12.5 s, and with a 12 s duration the clamp returns 12 s.
    /// </summary>
    TimeSpan GetPositionCore(long timestamp)
    {
        var position = _positionAnchor;
        // Both must hold; a state other than Playing freezes the reading even if the interpolation
        // flag is set.
        if (_isPositionInterpolating &&
            State == MediaEnginePlaybackState.Playing)
        {
            position += Stopwatch.GetElapsedTime(
                _positionAnchorTimestamp,
                timestamp);
        }

        return ClampPosition(position);
    }

    void SetAnchoredState(
        MediaEnginePlaybackState state,
        TimeSpan position,
        bool isInterpolating)
    {
        lock (_positionSync)
        {
            State = state;
            ReanchorPositionCore(
                position,
                Stopwatch.GetTimestamp(),
                isInterpolating);
        }
    }

    /// <summary>
    /// The position is computed under the old state before the new one is stored; for example, 3 s
    /// into playback from a 5 s anchor, PlaybackEnded freezes the anchor at 8 s. Reversing the
    /// order would drop the time played.
    /// </summary>
    void SetStateAndReanchorAtCurrentPosition(
        MediaEnginePlaybackState state,
        bool isInterpolating)
    {
        lock (_positionSync)
        {
            var timestamp = Stopwatch.GetTimestamp();
            var position = GetPositionCore(timestamp);
            State = state;
            ReanchorPositionCore(position, timestamp, isInterpolating);
        }
    }

    /// <summary>
    /// Moves only the anchor and leaves State unchanged.
    /// </summary>
    void ReanchorPosition(
        TimeSpan position,
        bool isInterpolating)
    {
        lock (_positionSync)
        {
            ReanchorPositionCore(
                position,
                Stopwatch.GetTimestamp(),
                isInterpolating);
        }
    }

    /// <summary>
    /// Moves the anchor to the target before the command is sent, so Position reflects the seek at
    /// once. On any exception, including cancellation, the previous anchor is restored and the
    /// exception rethrown.
    /// </summary>
    async Task SeekCoreAsync(
        TimeSpan position,
        CancellationToken cancellationToken)
    {
        var previousPosition = ReanchorSeekPosition(position);

        try
        {
            // The cast truncates fractional milliseconds; 1500.7 ms is sent as 1500.
            await _host
                .SendSessionCommandAsync(
                    SessionId,
                    MediaEngineCommands.Seek(
                        (long)position.TotalMilliseconds),
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch
        {
            RestorePositionAnchor(previousPosition);
            throw;
        }
    }

    /// <summary>
    /// Interpolation continues after the seek only if the session was already interpolating while
    /// Playing; the snapshot returned is used for rollback.
    /// </summary>
    PositionAnchor ReanchorSeekPosition(TimeSpan position)
    {
        lock (_positionSync)
        {
            var previousPosition = CapturePositionAnchor();
            ReanchorPositionCore(
                position,
                Stopwatch.GetTimestamp(),
                _isPositionInterpolating &&
                State == MediaEnginePlaybackState.Playing);
            return previousPosition;
        }
    }

    /// <summary>
    /// Restores the anchor fields only; State is never changed by a seek, so it needs no rollback.
    /// </summary>
    void RestorePositionAnchor(PositionAnchor position)
    {
        lock (_positionSync)
        {
            _positionAnchor = position.Anchor;
            _positionAnchorTimestamp = position.Timestamp;
            _isPositionInterpolating = position.IsInterpolating;
        }
    }

    PositionAnchor CapturePositionAnchor()
    {
        return new PositionAnchor(
            _positionAnchor,
            _positionAnchorTimestamp,
            _isPositionInterpolating);
    }

    /// <summary>
    /// Caller must hold _positionSync; the stored anchor is clamped against the current
    /// NaturalDuration.
    /// </summary>
    void ReanchorPositionCore(
        TimeSpan position,
        long timestamp,
        bool isInterpolating)
    {
        _positionAnchor = ClampPosition(position);
        _positionAnchorTimestamp = timestamp;
        _isPositionInterpolating = isInterpolating;
    }

    /// <summary>
    /// Negative positions become zero. A zero duration is treated as unknown and sets no upper
    /// bound; with a 60 s duration, 75 s becomes 60 s.
    /// </summary>
    TimeSpan ClampPosition(TimeSpan position)
    {
        if (position < TimeSpan.Zero)
        {
            return TimeSpan.Zero;
        }

        if (NaturalDuration > TimeSpan.Zero && position > NaturalDuration)
        {
            return NaturalDuration;
        }

        return position;
    }

    /// <summary>
    /// Volatile read so a close started on another thread is seen without taking a lock.
    /// </summary>
    bool IsDisposed => Volatile.Read(ref _disposeStarted) != 0;

    /// <summary>
    /// Returns the payload or throws InvalidDataException naming the case whose payload was
    /// missing.
    /// </summary>
    static TPayload RequirePayload<TPayload>(
        TPayload? payload,
        EngineEvent.PayloadOneofCase payloadCase)
        where TPayload : class
    {
        return payload ??
            throw new InvalidDataException(
                $"Media engine event '{payloadCase}' is missing " +
                "its payload.");
    }

    static readonly TimeSpan FramePresentationSummaryInterval =
        TimeSpan.FromSeconds(5);

    /// <summary>
    /// Snapshot of the anchor fields, taken before a seek so a failed command can restore them.
    /// </summary>
    readonly record struct PositionAnchor(
        TimeSpan Anchor,
        long Timestamp,
        bool IsInterpolating);

    /// <summary>
    /// Writes structured entries through MediaEngineDiagnosticsLog under the component
    /// "ClientSession", using the method name as the event name except for LocalLifecycleEvent.
    /// </summary>
    static class Log
    {
        const string Component = "ClientSession";

        /// <summary>
        /// Used by the caller as well, so counter snapshots and GC reads are skipped when
        /// Information logging is off.
        /// </summary>
        public static bool IsFramePresentationSummaryEnabled(
            ILogger logger)
        {
            return logger.IsEnabled(LogLevel.Information);
        }

        public static void SessionCreated(
            ILogger logger,
            string sessionId)
        {
            MediaEngineDiagnosticsLog.Log(
                logger,
                LogLevel.Debug,
                Component,
                nameof(SessionCreated),
                sessionId);
        }

        public static void MediaOpened(
            ILogger logger,
            string sessionId,
            TimeSpan naturalDuration)
        {
            // Returns early so the duration string is not formatted when Information is disabled.
            if (!logger.IsEnabled(LogLevel.Information))
            {
                return;
            }

            MediaEngineDiagnosticsLog.Log(
                logger,
                LogLevel.Information,
                Component,
                nameof(MediaOpened),
                sessionId,
                properties:
                [
                    KeyValuePair.Create(
                        "durationMs",
                        naturalDuration.TotalMilliseconds
                            .ToString("0.###",
                                System.Globalization.CultureInfo
                                    .InvariantCulture))
                ]);
        }

        public static void PlaybackStarted(
            ILogger logger,
            string sessionId)
        {
            MediaEngineDiagnosticsLog.Log(
                logger,
                LogLevel.Information,
                Component,
                nameof(PlaybackStarted),
                sessionId);
        }

        public static void PlaybackEnded(
            ILogger logger,
            string sessionId)
        {
            MediaEngineDiagnosticsLog.Log(
                logger,
                LogLevel.Information,
                Component,
                nameof(PlaybackEnded),
                sessionId);
        }

        public static void SessionClosed(
            ILogger logger,
            string sessionId)
        {
            MediaEngineDiagnosticsLog.Log(
                logger,
                LogLevel.Debug,
                Component,
                nameof(SessionClosed),
                sessionId);
        }

        public static void Failed(
            ILogger logger,
            string sessionId,
            string reason)
        {
            MediaEngineDiagnosticsLog.Log(
                logger,
                LogLevel.Error,
                Component,
                nameof(Failed),
                sessionId,
                message: reason);
        }

        /// <summary>
        /// Numbers use invariant culture; the aspect ratio is written as "num:den" and the visible
        /// rectangle as "x,y wxh", along with the metadata map name derived from the frame map
        /// name.
        /// </summary>
        public static void FormatChanged(
            ILogger logger,
            string sessionId,
            FormatChangedEvent format)
        {
            if (!logger.IsEnabled(LogLevel.Information))
            {
                return;
            }

            MediaEngineDiagnosticsLog.Log(
                logger,
                LogLevel.Information,
                Component,
                nameof(FormatChanged),
                sessionId,
                properties:
                [
                    KeyValuePair.Create(
                        "width",
                        format.Width.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),
                    KeyValuePair.Create(
                        "height",
                        format.Height.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),
                    KeyValuePair.Create(
                        "stride",
                        format.Stride.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),
                    KeyValuePair.Create(
                        "displayAspectRatio",
                        format.DisplayAspectRatioNumerator.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture) +
                        ":" +
                        format.DisplayAspectRatioDenominator.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),
                    KeyValuePair.Create(
                        "visibleRect",
                        $"{format.VisibleX.ToString(System.Globalization.CultureInfo.InvariantCulture)}," +
                        $"{format.VisibleY.ToString(System.Globalization.CultureInfo.InvariantCulture)} " +
                        $"{format.VisibleWidth.ToString(System.Globalization.CultureInfo.InvariantCulture)}x" +
                        $"{format.VisibleHeight.ToString(System.Globalization.CultureInfo.InvariantCulture)}"),
                    KeyValuePair.Create(
                        "frameMetadataMapName",
                        FrameMetadataLayout.GetMetadataMapName(
                            format.MemoryMapName))
                ]);
        }

        /// <summary>
        /// Logged as a warning with the exception attached, plus both map names, so the missing
        /// mapping can be identified.
        /// </summary>
        public static void FormatChangedMappingUnavailable(
            ILogger logger,
            string sessionId,
            FormatChangedEvent format,
            Exception exception)
        {
            MediaEngineDiagnosticsLog.Log(
                logger,
                LogLevel.Warning,
                Component,
                nameof(FormatChangedMappingUnavailable),
                sessionId,
                message: exception.Message,
                exception: exception,
                properties:
                [
                    KeyValuePair.Create(
                        "memoryMapName",
                        format.MemoryMapName),
                    KeyValuePair.Create(
                        "frameMetadataMapName",
                        FrameMetadataLayout.GetMetadataMapName(
                            format.MemoryMapName))
                ]);
        }

        /// <summary>
        /// Most rates are per summary interval, the time since the previous summary; displayedFps
        /// may instead use the whole metrics window, as PresentationFramesPerSecond chooses.
        /// </summary>
        public static void FramePresentationSummary(
            ILogger logger,
            string sessionId,
            TimeSpan summaryInterval,
            MediaEnginePlaybackState state,
            long intervalFrames,
            long displayedFrames,
            TimeSpan elapsed,
            long sequenceGaps,
            long intervalSequenceGaps,
            TimeSpan lastFrameAge,
            bool hasPresenter,
            FramePresenterDiagnostics presenterDiagnostics,
            RuntimeDiagnostics runtimeDiagnostics)
        {
            if (!IsFramePresentationSummaryEnabled(logger))
            {
                return;
            }

            var timing = presenterDiagnostics.RenderingTiming;

            MediaEngineDiagnosticsLog.Log(
                logger,
                LogLevel.Information,
                Component,
                nameof(FramePresentationSummary),
                sessionId,
                properties:
                [
                    KeyValuePair.Create(
                        "sequence",
                        presenterDiagnostics.LastPolledSequence
                            .ToString(
                                System.Globalization.CultureInfo
                                    .InvariantCulture)),

                    KeyValuePair.Create("state", state.ToString()),

                    KeyValuePair.Create(
                        "summaryIntervalMs",
                        summaryInterval.TotalMilliseconds
                            .ToString(
                                "0.###",
                                System.Globalization.CultureInfo
                                    .InvariantCulture)),

                    KeyValuePair.Create(
                        "presentedFrames",
                        intervalFrames.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),

                    KeyValuePair.Create(
                        "totalPresentedFrames",
                        displayedFrames.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),

                    KeyValuePair.Create(
                        "presentedFps",
                        FramesPerSecond(intervalFrames, summaryInterval)
                            .ToString(
                                "0.###",
                                System.Globalization.CultureInfo
                                    .InvariantCulture)),

                    KeyValuePair.Create(
                        "presentationMode",
                        hasPresenter
                            ? "SharedMemoryPolling"
                            : "None"),

                    KeyValuePair.Create(
                        "presentationDriver",
                        hasPresenter
                            ? presenterDiagnostics
                                .PresentationDriver.ToString()
                            : "None"),

                    KeyValuePair.Create(
                        "displayedFps",
                        PresentationFramesPerSecond(
                            displayedFrames,
                            elapsed,
                            presenterDiagnostics,
                            summaryInterval).ToString(
                                "0.###",
                                System.Globalization.CultureInfo
                                    .InvariantCulture)),

                    KeyValuePair.Create(
                        "sequenceGaps",
                        sequenceGaps.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),

                    KeyValuePair.Create(
                        "intervalSequenceGaps",
                        intervalSequenceGaps.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),

                    KeyValuePair.Create(
                        "lastFrameAgeMs",
                        lastFrameAge.TotalMilliseconds.ToString(
                            "0.###",
                            System.Globalization.CultureInfo
                                .InvariantCulture)),

                    KeyValuePair.Create(
                        "displayFrameCalls",
                        presenterDiagnostics.DisplayFrameCalls.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),

                    KeyValuePair.Create(
                        "pollTicks",
                        presenterDiagnostics.PollTicks.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),

                    KeyValuePair.Create(
                        "eventChecks",
                        presenterDiagnostics.EventChecks.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),

                    KeyValuePair.Create(
                        "watchdogChecks",
                        presenterDiagnostics.WatchdogChecks.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),

                    KeyValuePair.Create(
                        "pollFrames",
                        presenterDiagnostics.PollFrames.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),

                    KeyValuePair.Create(
                        "pollFps",
                        FramesPerSecond(
                            presenterDiagnostics.PollFrames,
                            summaryInterval).ToString(
                                "0.###",
                                System.Globalization.CultureInfo
                                    .InvariantCulture)),

                    KeyValuePair.Create(
                        "pollSkipped",
                        presenterDiagnostics.PollSkipped.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),

                    KeyValuePair.Create(
                        "lastPolledSequence",
                        presenterDiagnostics.LastPolledSequence.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),

                    KeyValuePair.Create(
                        "lastPolledFrameAgeMs",
                        StopwatchTicksToMilliseconds(
                            presenterDiagnostics
                                .LastPolledFrameAgeTicks).ToString(
                                    "0.###",
                                    System.Globalization.CultureInfo
                                        .InvariantCulture)),

                    KeyValuePair.Create(
                        "maxPolledFrameAgeMs",
                        StopwatchTicksToMilliseconds(
                            presenterDiagnostics
                                .MaxPolledFrameAgeTicks).ToString(
                                    "0.###",
                                    System.Globalization.CultureInfo
                                        .InvariantCulture)),

                    KeyValuePair.Create(
                        "renderScheduled",
                        presenterDiagnostics.RenderScheduled.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),

                    KeyValuePair.Create(
                        "renderCompleted",
                        presenterDiagnostics.RenderCompleted.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),

                    KeyValuePair.Create(
                        "renderFps",
                        FramesPerSecond(
                            presenterDiagnostics.RenderCompleted,
                            summaryInterval).ToString(
                                "0.###",
                                System.Globalization.CultureInfo
                                    .InvariantCulture)),

                    KeyValuePair.Create(
                        "renderCoalesced",
                        presenterDiagnostics.RenderCoalesced.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),

                    KeyValuePair.Create(
                        "sourceChanged",
                        presenterDiagnostics.SourceChangedCount.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),

                    KeyValuePair.Create(
                        "maxRenderDelayMs",
                        StopwatchTicksToMilliseconds(
                            presenterDiagnostics
                                .MaxRenderDelayTicks).ToString(
                                    "0.###",
                                    System.Globalization.CultureInfo
                                        .InvariantCulture)),

                    KeyValuePair.Create(
                        "avgInvalidateMs",
                        AverageStopwatchTicksToMilliseconds(
                            timing.TotalInvalidateTicks,
                            timing.InvalidateCalls).ToString(
                                "0.###",
                                System.Globalization.CultureInfo
                                    .InvariantCulture)),

                    KeyValuePair.Create(
                        "maxInvalidateMs",
                        StopwatchTicksToMilliseconds(
                            timing.MaxInvalidateTicks).ToString(
                                "0.###",
                                System.Globalization.CultureInfo
                                    .InvariantCulture)),

                    KeyValuePair.Create(
                        "intervalAllocatedBytes",
                        runtimeDiagnostics.AllocatedBytes.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),

                    KeyValuePair.Create(
                        "intervalGen0Collections",
                        runtimeDiagnostics.Gen0Collections.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),

                    KeyValuePair.Create(
                        "intervalGen1Collections",
                        runtimeDiagnostics.Gen1Collections.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture)),

                    KeyValuePair.Create(
                        "intervalGen2Collections",
                        runtimeDiagnostics.Gen2Collections.ToString(
                            System.Globalization.CultureInfo
                                .InvariantCulture))
                ]);
        }

        public static void MetadataChanged(
            ILogger logger,
            string sessionId)
        {
            MediaEngineDiagnosticsLog.Log(
                logger,
                LogLevel.Debug,
                Component,
                nameof(MetadataChanged),
                sessionId);
        }

        public static void LocalLifecycleEvent(
            ILogger logger,
            string sessionId,
            string eventName)
        {
            MediaEngineDiagnosticsLog.Log(
                logger,
                LogLevel.Debug,
                Component,
                eventName,
                sessionId);
        }

        /// <summary>
        /// The 0.001 s floor avoids division by zero; 150 frames over 5 s gives 30, and a zero
        /// interval gives frames times 1000.
        /// </summary>
        static double FramesPerSecond(
            long frames,
            TimeSpan elapsed)
        {
            return frames /
                Math.Max(0.001, elapsed.TotalSeconds);
        }

        /// <summary>
        /// Uses render completions in the interval when any exist; otherwise it falls back to total
        /// displayed frames over the metrics window.
        /// </summary>
        static double PresentationFramesPerSecond(
            long displayedFrames,
            TimeSpan elapsed,
            FramePresenterDiagnostics presenterDiagnostics,
            TimeSpan summaryInterval)
        {
            if (presenterDiagnostics.RenderCompleted > 0)
            {
                return FramesPerSecond(
                    presenterDiagnostics.RenderCompleted,
                    summaryInterval);
            }

            return FramesPerSecond(displayedFrames, elapsed);
        }

        /// <summary>
        /// Non-positive tick counts give 0. With a frequency of 10,000,000 ticks per second, 25,000
        /// ticks is 2.5 ms.
        /// </summary>
        static double StopwatchTicksToMilliseconds(long ticks)
        {
            return ticks > 0
                ? ticks * 1000.0 / Stopwatch.Frequency
                : 0d;
        }

        /// <summary>
        /// Returns 0 when the count is zero instead of dividing by it.
        /// </summary>
        static double AverageStopwatchTicksToMilliseconds(
            long totalTicks,
            long count)
        {
            return count > 0
                ? StopwatchTicksToMilliseconds(totalTicks) / count
                : 0d;
        }
    }

    /// <summary>
    /// Deltas since the previous baseline as computed by SnapshotAndResetRuntimeDiagnostics, not
    /// process totals.
    /// </summary>
    readonly record struct RuntimeDiagnostics(
        long AllocatedBytes,
        int Gen0Collections,
        int Gen1Collections,
        int Gen2Collections);
}
