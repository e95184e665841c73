/*
 * Checks the two startup waits of the media-engine host as pure races between tasks: the pipe
 * connection against the worker's exit, and the ready event against the exit. Each case finishes
 * its tasks in advance or leaves them pending forever, so the result depends only on which side is
 * already complete.
 */
using Unbroken.ValtaLor.MediaEngine.Protocol;
using Unbroken.ValtaLor.MediaEngine.WindowsClient;

namespace ValtaLor.Tests.MediaEngine;

public class MediaEngineWorkerStartupTests
{
    /// <summary>
    /// A short grace period handed to the connection wait, so the cases that wait on a
    /// never-finishing task still end quickly.
    /// </summary>
    static readonly TimeSpan Grace = TimeSpan.FromMilliseconds(50);

    [Fact]
    public async Task A_worker_that_exits_before_connecting_fails_the_start_with_its_exit_code()
    {
        // The connection task never completes while the exit task already holds 3, so the exit
        // decides the outcome.
        var failure = await MediaEngineHost.WaitForPipeConnectionOutcomeAsync(
            new TaskCompletionSource().Task, Task.FromResult(3), Grace);

        Assert.Equal("PipeConnection", failure!.Value.Stage);
        Assert.Equal(3, failure.Value.WorkerExitCode);
        Assert.Contains("workerExitCode=3", failure.Value.Exception.Message);
    }

    [Fact]
    public async Task A_broken_connect_fails_the_start_and_a_clean_one_passes()
    {
        // The connect faults while the worker is still running, so the failure carries no exit
        // code and keeps the IOException as its inner exception.
        var failure = await MediaEngineHost.WaitForPipeConnectionOutcomeAsync(
            Task.FromException(new IOException("pipe broken")), new TaskCompletionSource<int>().Task, Grace);
        Assert.Null(failure!.Value.WorkerExitCode);
        Assert.IsType<IOException>(failure.Value.Exception.InnerException);

        // A connect that completed cleanly yields null, which means no startup failure.
        Assert.Null(await MediaEngineHost.WaitForPipeConnectionOutcomeAsync(
            Task.CompletedTask, new TaskCompletionSource<int>().Task, Grace));
    }

    [Fact]
    public async Task Ready_wait_returns_the_ready_event_or_the_exit_that_came_first()
    {
        var ready = new WorkerReadyEvent { WorkerPid = 77 };
        // The ready task is already complete and the exit never comes, so the event is returned
        // unchanged and no failure is set.
        var outcome = await MediaEngineHost.WaitForWorkerReadyOutcomeAsync(
            Task.FromResult(ready), new TaskCompletionSource<int>().Task, CancellationToken.None);
        Assert.Equal((ready, (WorkerStartupFailure?)null), (outcome.Ready, outcome.Failure));

        // The ready event never arrives and the worker exits with -1, so Ready stays null and the
        // failure names the WorkerReady stage.
        outcome = await MediaEngineHost.WaitForWorkerReadyOutcomeAsync(
            new TaskCompletionSource<WorkerReadyEvent>().Task, Task.FromResult(-1), CancellationToken.None);
        Assert.Null(outcome.Ready);
        Assert.Equal(("WorkerReady", -1), (outcome.Failure!.Value.Stage, outcome.Failure.Value.WorkerExitCode));
    }
}
