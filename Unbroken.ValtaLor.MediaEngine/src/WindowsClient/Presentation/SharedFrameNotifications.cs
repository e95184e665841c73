using System.Diagnostics;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Unbroken.ValtaLor.MediaEngine.Protocol;
using Threading = System.Threading;

namespace Unbroken.ValtaLor.MediaEngine.WindowsClient.Presentation;

/// <summary>
/// Coalesces one mapping-wide frame-ready event into callbacks for all players observing that
/// shared-memory map. The event covers the normal low-latency path, while a dispatcher watchdog timer
/// backs it up when no notification has been dispatched within its interval.
/// </summary>
internal sealed class SharedFrameNotifications : IDisposable
{
    internal sealed class Subscription : IDisposable
    {
        private Action<bool>? _callback;
        private int _disposed;

        public Subscription(SharedFrameNotifications source, Action<bool> callback)
        {
            _callback = callback;
            Source = source;
        }

        internal SharedFrameNotifications Source { get; }

        public void Dispose()
        {
            // Dispose runs at most once, so a second call cannot remove another subscriber that
            // shares the same delegate.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                // Unsubscribe touches dispatcher-owned state, so it is marshalled there; if the
                // dispatcher is gone, the source has already disposed itself on shutdown.
                Source._dispatcher.TryInvoke(() => Source.Unsubscribe(_callback!));
            }
        }
    }

    // One source per map name; all subscribers for the same map share its event registration.
    private static readonly Dictionary<string, SharedFrameNotifications> Sources = new(StringComparer.Ordinal);

    private readonly string _mapName;
    private readonly Dispatcher _dispatcher;
    private readonly Threading.EventWaitHandle _ready;
    private readonly DispatcherTimer _watchdog;
    private readonly Action _dispatchNotification;
    private Threading.RegisteredWaitHandle? _wait;
    /// <summary>
    /// Zero until the first dispatch, so the first watchdog tick always counts as overdue.
    /// </summary>
    private long _lastDispatchTimestamp;
    private int _dispatchPending;
    private int _disposed;
    private Action<bool>[] _subscribers = Array.Empty<Action<bool>>();

    private SharedFrameNotifications(string mapName, Threading.EventWaitHandle ready, TimeSpan watchdogInterval, Dispatcher dispatcher)
    {
        _mapName = mapName;
        _ready = ready;
        _dispatcher = dispatcher;
        // The delegate is cached once so that each frame-ready signal does not allocate a new one.
        _dispatchNotification = DispatchNotification;
        _watchdog = new DispatcherTimer(DispatcherPriority.Render, _dispatcher) { Interval = watchdogInterval };
        _watchdog.Tick += WatchdogTick;
        _dispatcher.ShutdownStarted += DispatcherShutdownStarted;
    }

    /// <summary>
    /// Joins the shared presentation dispatcher's only source for this map, or returns null during
    /// shutdown or when the named event cannot be opened. If no dispatcher exists there are no services
    /// to notify; if the named event is unavailable, callers fall back to timer polling.
    /// </summary>
    public static Subscription? TrySubscribe(
        string mapName,
        Action<bool> callback,
        ILogger logger,
        string sessionId,
        Func<string, Threading.EventWaitHandle?>? openEvent = null,
        TimeSpan? watchdogInterval = null)
    {
        Dispatcher? dispatcher = PresentationDispatcher.Shared.GetExistingDispatcher();
        if (dispatcher is null || dispatcher.HasShutdownStartedOrFinished())
        {
            return null;
        }

        // Sources and the subscriber arrays are dispatcher-owned, so this must run on the
        // presentation thread.
        dispatcher.VerifyAccess();
        if (!Sources.TryGetValue(mapName, out SharedFrameNotifications? source))
        {
            Threading.EventWaitHandle? ready = null;
            try
            {
                ready = (openEvent ?? OpenEvent)(FrameMetadataLayout.GetFrameReadyEventName(mapName));
                if (ready is null)
                {
                    return null;
                }

                source = new SharedFrameNotifications(mapName, ready, watchdogInterval ?? SharedMemoryFramePresenter.LegacyFramePollInterval, dispatcher);
                // The wait repeats (executeOnlyOnce false) and has no timeout, so every signal of
                // the auto or manual event calls OnFrameReady on a pool thread.
                source._wait = Threading.ThreadPool.UnsafeRegisterWaitForSingleObject(ready, static (state, _) => ((SharedFrameNotifications)state!).OnFrameReady(), source, Threading.Timeout.Infinite, false);
                source._watchdog.Start();
                Sources.Add(mapName, source);
            }
            catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException)
            {
                // When the source was built, its Dispose also closes the event; otherwise only the
                // handle that was opened needs closing.
                source?.Dispose();
                if (source is null)
                {
                    ready?.Dispose();
                }

                logger.Log(LogLevel.Warning, "FrameNotifications", "TimerFallback", sessionId, null, "Frame-ready notifications are unavailable; using the dispatcher timer.", ex);
                return null;
            }
        }
        // Copy-on-write replacement means a NotifySubscribers loop already running keeps iterating
        // its old array.
        source._subscribers = [.. source._subscribers, callback];
        return new Subscription(source, callback);
    }

    private static Threading.EventWaitHandle? OpenEvent(string name)
        => Threading.EventWaitHandle.TryOpenExisting(name, out Threading.EventWaitHandle? ready) ? ready : null;

    private void OnFrameReady()
    {
        // Only one dispatch is queued at a time, so a burst of signals collapses into a single
        // render-priority callback.
        if (Volatile.Read(ref _disposed) != 0 || Interlocked.CompareExchange(ref _dispatchPending, 1, 0) != 0)
        {
            return;
        }

        if (!_dispatcher.TryBeginInvoke(DispatcherPriority.Render, _dispatchNotification))
        {
            // The flag is reset when queueing fails so that later signals can try again rather
            // than being blocked for good.
            Interlocked.Exchange(ref _dispatchPending, 0);
        }
    }

    private void DispatchNotification()
    {
        // The flag is cleared before subscribers run, so a frame signalled during the callbacks
        // queues another dispatch and is not lost.
        Interlocked.Exchange(ref _dispatchPending, 0);
        NotifySubscribers(false);
    }

    private void WatchdogTick(object? sender, EventArgs e)
    {
        // The watchdog fires only when no notification has been sent for a full interval, so it
        // stays quiet while events arrive.
        if (Stopwatch.GetElapsedTime(_lastDispatchTimestamp) >= _watchdog.Interval)
        {
            NotifySubscribers(true);
        }
    }

    private void NotifySubscribers(bool fromWatchdog)
    {
        _dispatcher.VerifyAccess();
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        _lastDispatchTimestamp = Stopwatch.GetTimestamp();
        foreach (Action<bool> subscriber in _subscribers)
        {
            subscriber(fromWatchdog);
        }
    }

    private void Unsubscribe(Action<bool> callback)
    {
        _dispatcher.VerifyAccess();
        // Every entry equal to the callback is removed, which includes duplicates added by
        // separate subscriptions.
        _subscribers = _subscribers.Where(subscriber => subscriber != callback).ToArray();
        if (_subscribers.Length == 0)
        {
            // The last unsubscribe tears down the event registration and removes the map entry.
            Dispose();
        }
    }

    private void DispatcherShutdownStarted(object? sender, EventArgs e)
    {
        Dispose();
    }

    public void Dispose()
    {
        _dispatcher.VerifyAccess();
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Removal is dispatcher-owned. A later subscriber may create a new source for the same map name;
        // the wait registration is therefore always unregistered before the event handle is disposed.
        Sources.Remove(_mapName);
        _wait?.Unregister(null);
        _wait = null;
        _watchdog.Stop();
        _watchdog.Tick -= WatchdogTick;
        _dispatcher.ShutdownStarted -= DispatcherShutdownStarted;
        _subscribers = [];
        _ready.Dispose();
    }
}
