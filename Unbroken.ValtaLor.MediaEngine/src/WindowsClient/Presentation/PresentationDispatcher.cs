using System.Diagnostics.CodeAnalysis;
using System.Runtime.ExceptionServices;
using System.Windows.Threading;

namespace Unbroken.ValtaLor.MediaEngine.WindowsClient.Presentation;

/// <summary>
/// Owns the one STA presentation thread shared by WPF media objects in this process. The thread is
/// created on first use and parks a single dispatcher for the rest of the process lifetime.
/// </summary>
internal sealed class PresentationDispatcher
{
    /// <summary>
    /// The instance is created once per process and never replaced, so a thread that has been shut
    /// down is never restarted.
    /// </summary>
    internal static PresentationDispatcher Shared { get; } = new();

    private readonly Lock _sync = new();
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting continuations off the new STA thread, so they
    /// cannot run ahead of Dispatcher.Run.
    /// </summary>
    private readonly TaskCompletionSource<Dispatcher> _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private Thread? _thread;
    private Task? _shutdown;

    /// <summary>
    /// Returns the application's shared presentation dispatcher, creating and starting the STA thread on
    /// first use. This waits for dispatcher startup, but never waits for the dispatcher thread to finish
    /// running.
    /// </summary>
    internal Dispatcher GetDispatcher()
    {
        // A false result means shutdown has been requested or has begun, which surfaces to callers
        // as ObjectDisposedException.
        ObjectDisposedException.ThrowIf(!TryGetOrCreateDispatcher(out Dispatcher? dispatcher), this);
        return dispatcher;
    }

    /// <summary>
    /// Returns the shared dispatcher only if its thread has already reported one. This never blocks and
    /// never creates a thread, which is useful for cleanup paths and callbacks from unrelated threads.
    /// Callers still need the normal <see cref="DispatcherObject.CheckAccess"/>/<see
    /// cref="Dispatcher.Invoke(Action)"/> affinity discipline for subsequent operations.
    /// </summary>
    internal Dispatcher? GetExistingDispatcher()
    {
        using Lock.Scope scope = _sync.EnterScope();
        // Only a successful completion is returned, so a faulted startup looks the same as no
        // dispatcher and is never rethrown here.
        return _ready.Task.IsCompletedSuccessfully ? _ready.Task.GetAwaiter().GetResult() : null;
    }

    internal bool TryGetOrCreateDispatcher([NotNullWhen(true)] out Dispatcher? dispatcher)
    {
        using (Lock.Scope scope = _sync.EnterScope())
        {
            // Once shutdown is requested, no new thread is created, even when none was ever
            // started.
            if (_shutdown is not null)
            {
                dispatcher = null;
                return false;
            }

            if (_ready.Task.IsFaulted)
            {
                // A failed startup is rethrown to every later caller rather than retried.
                _ready.Task.GetAwaiter().GetResult();
            }

            if (_thread is null)
            {
                _thread = new Thread(Run)
                {
                    IsBackground = true,
                    Name = "MediaEngine.FramePresenter",
                    Priority = ThreadPriority.Highest
                };
                _thread.SetApartmentState(ApartmentState.STA);
                try
                {
                    _thread.Start();
                }
                catch (Exception ex)
                {
                    // Clearing the thread and faulting the TCS together makes later callers
                    // rethrow the start failure instead of waiting forever.
                    _thread = null;
                    _ready.TrySetException(ex);
                    throw;
                }
            }
        }

        // Do not hold the lock while waiting; dispatcher initialization does not need it, and holding it
        // could serialize unrelated presenters behind thread startup.
        dispatcher = _ready.Task.GetAwaiter().GetResult();
        // Shutdown can start while this caller waits outside the lock, so availability is checked
        // again under the lock.
        return IsAvailable(dispatcher);
    }

    /// <summary>
    /// The first caller idempotently queues shutdown on the process-wide presentation thread and returns.
    /// The returned task completes once that thread has exited; later callers receive the same task.
    /// </summary>
    internal Task ShutdownAsync()
    {
        using Lock.Scope scope = _sync.EnterScope();
        // With no thread ever started, shutdown finishes at once and still blocks any later
        // creation.
        return _shutdown ??= _thread is null
            ? Task.CompletedTask
            : StopThreadAsync(_ready.Task, _thread);
    }

    private bool IsAvailable(Dispatcher dispatcher)
    {
        using Lock.Scope scope = _sync.EnterScope();
        return _shutdown is null && !dispatcher.HasShutdownStartedOrFinished();
    }

    private void Run()
    {
        Dispatcher dispatcher;
        try
        {
            dispatcher = Dispatcher.CurrentDispatcher;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException and not AccessViolationException)
        {
            // The exception is recorded so that callers blocked on startup wake up instead of
            // hanging.
            _ready.TrySetException(ex);
            return;
        }

        _ready.SetResult(dispatcher);

        // Keeps the dispatcher running until shutdown is requested.
        Dispatcher.Run();
    }

    /// <summary>
    /// Queues dispatcher shutdown once the dispatcher is available and waits for the thread to exit
    /// without blocking the caller's thread.
    /// </summary>
    private static async Task StopThreadAsync(Task<Dispatcher> ready, Thread thread)
    {
        Dispatcher dispatcher = await ready.ConfigureAwait(false);
        if (!dispatcher.HasShutdownStartedOrFinished())
        {
            // Send priority puts shutdown ahead of queued work; a dispatcher that is already
            // shutting down is left as it is.
            dispatcher.BeginInvokeShutdown(DispatcherPriority.Send);
        }

        // Join is a blocking call, so it runs on the thread pool to keep the caller's thread free.
        await Task.Run(thread.Join).ConfigureAwait(false);
    }
}
