/*
 * Maps a subprocess's frame memory and its metadata region read-only and exposes a WPF image over
 * that frame memory, refreshed by polling rather than by notifications. Construction opens both
 * mappings synchronously, then queues bitmap creation on the dispatcher; Start later queues the
 * refresh timer at the same Background priority. Each timer tick reads the metadata counters and
 * invalidates the bitmap only when a new, consistently read frame sequence appears. Dispose may be
 * called from any thread: it routes teardown to the dispatcher when it can, otherwise releases the
 * handles directly, and two flags make request and release each happen once.
 */
using System.IO.MemoryMappedFiles;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Unbroken.ValtaLor.MediaEngine.Protocol;

namespace Unbroken.ValtaLor.MediaEngine.WindowsClient.Presentation;

/// <summary>
/// Creates a dispatcher-owned bitmap over the protocol's stable frame mapping. The subprocess still
/// writes the same memory; pixels are never copied into managed storage.
/// </summary>
internal sealed class SharedMemoryFrameMirror : IDisposable
{
    /// <summary>
    /// At 125 ms per tick the mirror presents at most eight new frames per second.
    /// </summary>
    internal static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(125);
    /// <summary>
    /// Filters catches so these three exception types propagate, while any other exception is
    /// logged and turns the mirror off.
    /// </summary>
    private static bool IsRecoverable(Exception ex) => ex is not (OutOfMemoryException or StackOverflowException or AccessViolationException);

    private const long MetadataLength = FrameMetadataLayout.Size;
    /// <summary>
    /// The version field works as a sequence counter: the reads below treat an odd or non-positive
    /// value as a frame still being written or not yet published.
    /// </summary>
    private const long SequenceOffset = FrameMetadataLayout.VersionOffset;
    private const long FrameSequenceOffset = FrameMetadataLayout.FrameSequenceOffset;

    private readonly Dispatcher _dispatcher;
    private readonly MemoryMappedFile _mapping;
    private readonly MemoryMappedFile _metadataMapping;
    private readonly MemoryMappedViewAccessor _metadataAccessor;
    private readonly DispatcherTimer _refreshTimer;
    private readonly ILogger _logger;
    private readonly string _sessionId;
    private readonly TaskCompletionSource _disposalCompleted = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private InteropBitmap? _bitmap;
    private ImageSource? _source;
    /// <summary>
    /// Starts at 0, and only positive sequences are accepted, so the first valid frame always
    /// counts as new.
    /// </summary>
    private long _lastFrameSequence;
    /// <summary>
    /// Makes Start queue its work at most once, even if called again after Retire.
    /// </summary>
    private int _startRequested;
    /// <summary>
    /// Set before any release happens, so IsDisposed turns true as soon as teardown is requested;
    /// AreResourcesDisposed reports completion.
    /// </summary>
    private int _disposeStarted;
    private int _resourcesDisposed;

    public event EventHandler? SourceChanged;

    private SharedMemoryFrameMirror(FormatChangedEvent format, Dispatcher dispatcher, ILogger logger, string sessionId)
    {
        ArgumentNullException.ThrowIfNull(format);
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        // Other formats throw here, and TryCreate turns that into a logged null.
        if (format.PixelFormat != MediaEnginePixelFormat.Rv32)
        {
            throw new NotSupportedException($"Unsupported media engine pixel format: {format.PixelFormat}.");
        }

        _dispatcher = dispatcher;
        _logger = logger;
        _sessionId = sessionId;
        _refreshTimer = new DispatcherTimer(DispatcherPriority.Background, _dispatcher)
        {
            Interval = RefreshInterval
        };
        _refreshTimer.Tick += RefreshTimerTick;
        // Open the mappings before queueing WPF object creation. A bad name then fails synchronously
        // without queuing work; Dispose can safely treat every queued delegate as potentially live.
        _mapping = MemoryMappedFile.OpenExisting(format.MemoryMapName, MemoryMappedFileRights.Read);
        MemoryMappedFile? metadataMapping = null;
        // If the metadata map or its view fails to open, both mappings are closed before
        // rethrowing, since no Dispose can run on an object whose constructor threw.
        try
        {
            metadataMapping = MemoryMappedFile.OpenExisting(FrameMetadataLayout.GetMetadataMapName(format.MemoryMapName), MemoryMappedFileRights.Read);
            _metadataAccessor = metadataMapping.CreateViewAccessor(0, MetadataLength, MemoryMappedFileAccess.Read);
            _metadataMapping = metadataMapping;
        }
        catch
        {
            metadataMapping?.Dispose();
            _mapping.Dispose();
            throw;
        }

        // The raw handle is read while _mapping is open; the queued delegate checks IsDisposed
        // first because Dispose may have run before it gets its turn.
        nint mappingHandle = _mapping.SafeMemoryMappedFileHandle.DangerousGetHandle();
        if (!_dispatcher.TryBeginInvoke(DispatcherPriority.Background, () =>
        {
            if (IsDisposed)
            {
                return;
            }

            try
            {
                InteropBitmap bitmap = VideoFrameImageSource.CreateVisibleBitmap(mappingHandle, format);
                _bitmap = bitmap;
                // CurrentSource is left null here; it is set only once RefreshLatestFrame finds a
                // published frame.
                _source = VideoFrameImageSource.Create(bitmap, format);
            }
            catch (Exception ex) when (IsRecoverable(ex))
            {
                LogUnavailable(ex, "Initialize");
                Interlocked.Exchange(ref _disposeStarted, 1);
                DisposeOnDispatcher();
            }
        }))
        {
            // If the initializer cannot be queued, the handles are released now and TryCreate
            // still returns the instance, which then reports IsDisposed.
            Interlocked.Exchange(ref _disposeStarted, 1);
            DisposeWithoutDispatcher();
        }
    }

    public static SharedMemoryFrameMirror? TryCreate(FormatChangedEvent format, Dispatcher dispatcher, ILogger logger, string sessionId)
    {
        try
        {
            return new SharedMemoryFrameMirror(format, dispatcher, logger, sessionId);
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            logger.Log(LogLevel.Warning, "FrameMirror", "Unavailable", sessionId, null, "Safe video frame mirror could not be created.", ex, new KeyValuePair<string, string>("phase", "Create"));
            return null;
        }
    }

    public ImageSource? CurrentSource { get; private set; }
    internal Task DisposalCompleted => _disposalCompleted.Task;
    internal bool AreResourcesDisposed => Volatile.Read(ref _resourcesDisposed) != 0;
    internal bool IsDisposed => Volatile.Read(ref _disposeStarted) != 0;

    internal void Start()
    {
        if (IsDisposed || Interlocked.Exchange(ref _startRequested, 1) != 0)
        {
            return;
        }

        // Queued at the same priority as the initializer, and the dispatcher runs equal-priority
        // work in queue order, so _bitmap is set by then unless initialization failed.
        if (!_dispatcher.TryBeginInvoke(DispatcherPriority.Background, StartOnDispatcher))
        {
            Dispose();
        }
    }

    /// <summary>
    /// Stops polling but keeps the mappings, CurrentSource and SourceChanged; IsDisposed stays
    /// false, so a later Dispose still releases everything.
    /// </summary>
    internal void Retire()
    {
        if (IsDisposed)
        {
            return;
        }

        if (_dispatcher.CheckAccess())
        {
            StopRefreshTimer();
            return;
        }

        // Stops the timer on the presentation dispatcher without blocking the caller.
        _dispatcher.TryBeginInvoke(DispatcherPriority.Send, StopRefreshTimer);
    }

    private void RefreshTimerTick(object? sender, EventArgs e)
    {
        RefreshLatestFrame();
    }

    private void StartOnDispatcher()
    {
        if (IsDisposed || _bitmap is null || _refreshTimer.IsEnabled)
        {
            return;
        }

        try
        {
            _refreshTimer.Start();
            // Present an already published frame immediately rather than waiting one timer interval.
            RefreshLatestFrame();
        }
        catch (Exception ex) when (IsRecoverable(ex))
        {
            LogUnavailable(ex, "Start");
            Interlocked.Exchange(ref _disposeStarted, 1);
            DisposeOnDispatcher();
        }
    }

    private void RefreshLatestFrame()
    {
        if (IsDisposed || _bitmap is null || _source is null)
        {
            return;
        }

        // Seqlock-style read: the version must be even and positive before and after the frame
        // sequence is read. Example: version 6, frame 42, version 6, last presented 41, so frame
        // 42 is shown; if the second read returns 7 or 8, this tick is skipped and the next one
        // retries.
        long initialSequence = _metadataAccessor.ReadInt64(SequenceOffset);
        if (initialSequence <= 0 || (initialSequence & 1) != 0)
        {
            return;
        }

        // The barriers keep the frame sequence read between the two version reads.
        Thread.MemoryBarrier();
        long frameSequence = _metadataAccessor.ReadInt64(FrameSequenceOffset);
        Thread.MemoryBarrier();
        long finalSequence = _metadataAccessor.ReadInt64(SequenceOffset);
        if (initialSequence != finalSequence || (finalSequence & 1) != 0 || frameSequence <= 0 || frameSequence == _lastFrameSequence)
        {
            return;
        }

        _lastFrameSequence = frameSequence;
        CurrentSource = _source;
        // Invalidate makes WPF re-read the shared pixels; SourceChanged fires for every new frame,
        // not only when the source object changes.
        _bitmap.Invalidate();
        SourceChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
        {
            return;
        }

        // On the dispatcher thread teardown runs inline with callbacks; once the dispatcher is
        // shutting down, handles are released without callbacks.
        if (_dispatcher.CheckAccess())
        {
            DisposeOnDispatcher();
            return;
        }

        if (_dispatcher.HasShutdownStartedOrFinished())
        {
            DisposeWithoutDispatcher();
            return;
        }

        try
        {
            // Send priority puts teardown ahead of queued Background work such as ticks and the
            // initializer. The status check covers an abort that happened before the handler was
            // attached; the guard in DisposeResources makes a second release harmless.
            DispatcherOperation operation = _dispatcher.BeginInvoke(DispatcherPriority.Send, (Action)DisposeOnDispatcher);
            // If the queued operation is aborted before it can run, release the mappings here so no
            // handle or waiter is left behind.
            operation.Aborted += (_, _) => DisposeWithoutDispatcher();
            if (operation.Status == DispatcherOperationStatus.Aborted)
            {
                DisposeWithoutDispatcher();
            }
        }
        catch (InvalidOperationException)
        {
            // A BeginInvoke that throws here means teardown cannot reach the dispatcher, so the
            // handles are released on this thread.
            DisposeWithoutDispatcher();
        }
        catch (TaskCanceledException)
        {
            DisposeWithoutDispatcher();
        }
    }

    private void DisposeOnDispatcher()
    {
        StopRefreshTimer();
        CurrentSource = null;
        _bitmap = null;
        _source = null;
        // Raised after CurrentSource is cleared so subscribers read null and drop the image before
        // the mappings close; the event is then cleared so nothing reaches them afterwards.
        SourceChanged?.Invoke(this, EventArgs.Empty);
        SourceChanged = null;
        DisposeResources();
    }

    private void DisposeWithoutDispatcher()
    {
        // No owner thread remains to notify. Drop consumer references without raising callbacks while
        // still closing the mapping handles and completing the disposal waiter.
        SourceChanged = null;
        DisposeResources();
    }

    /// <summary>
    /// Runs at most once whichever path reaches it; DisposalCompleted completes only after all
    /// three handles are disposed, so awaiting it means the mappings are closed.
    /// </summary>
    private void DisposeResources()
    {
        if (Interlocked.Exchange(ref _resourcesDisposed, 1) != 0)
        {
            return;
        }

        _metadataAccessor.Dispose();
        _metadataMapping.Dispose();
        _mapping.Dispose();
        _disposalCompleted.TrySetResult();
    }

    private void StopRefreshTimer()
    {
        _refreshTimer.Stop();
        // Unhooking the handler removes the timer's reference to this object.
        _refreshTimer.Tick -= RefreshTimerTick;
    }

    private void LogUnavailable(Exception ex, string phase)
    {
        _logger.Log(LogLevel.Warning, "FrameMirror", "Unavailable", _sessionId, null, "Safe video frame mirror was disabled.", ex, new KeyValuePair<string, string>("phase", phase));
    }
}
