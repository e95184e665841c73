/*
 * Measures how late the UI dispatcher runs a repeating Render-priority DispatcherTimer and logs a
 * summary when some ticks were badly late. Each tick compares the Stopwatch time since the
 * previous tick with the sample interval and adds any excess to counters. LogSummary reads those
 * counters about every five seconds and then resets them. Start is the only way to get an
 * instance, and the constructor queues the timer start itself. Dispose can be called from any
 * thread; it only sets a flag and queues the stop to the dispatcher.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;

namespace Unbroken.ValtaLor.MediaEngine.WindowsClient.Diagnostics;

/// <summary>
/// Samples the dispatcher every 250 ms at Render priority; lateness beyond the interval counts as
/// delay, and 50 ms or more counts as jank.
/// </summary>
internal sealed class DispatcherJankMonitor : IDisposable
{
    private static readonly TimeSpan SampleInterval = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan SummaryInterval = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan JankThreshold = TimeSpan.FromMilliseconds(50);

    private readonly Dispatcher _dispatcher;
    private readonly ILogger _logger;
    private readonly string _monitorName;
    private readonly string? _sessionId;
    private readonly KeyValuePair<string, string>[] _properties;
    /// <summary>
    /// The intervals are converted once to Stopwatch ticks, so each tick can compare raw
    /// GetTimestamp differences without converting them again.
    /// </summary>
    private readonly long _sampleIntervalTicks;
    private readonly long _summaryIntervalTicks;
    private readonly long _jankThresholdTicks;
    private DispatcherTimer? _timer;
    /// <summary>
    /// StartTimer, TimerTick and LogSummary read and write this baseline and the counters below
    /// without any locking.
    /// </summary>
    private long _lastTickTicks;
    private long _summaryStartedTicks;
    private long _sampleCount;
    private long _jankCount;
    private long _totalDelayTicks;
    private long _maxDelayTicks;
    /// <summary>
    /// This is 0 until Dispose runs and then 1; the Interlocked exchange lets exactly one Dispose
    /// call proceed, and any thread can read the flag.
    /// </summary>
    private int _disposeStarted;

    private DispatcherJankMonitor(
        Dispatcher dispatcher,
        ILogger logger,
        string monitorName,
        string? sessionId,
        KeyValuePair<string, string>[] properties)
    {
        _dispatcher = dispatcher;
        _logger = logger;
        _monitorName = monitorName;
        _sessionId = sessionId;
        _properties = properties;
        _sampleIntervalTicks = ToStopwatchTicks(SampleInterval);
        _summaryIntervalTicks = ToStopwatchTicks(SummaryInterval);
        _jankThresholdTicks = ToStopwatchTicks(JankThreshold);
        // Callers never start sampling themselves, because construction already queues StartTimer
        // on the dispatcher.
        Start();
    }

    public static DispatcherJankMonitor? Start(
        Dispatcher dispatcher,
        ILogger logger,
        string monitorName,
        string? sessionId = null,
        params KeyValuePair<string, string>[] properties)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(logger);
        ArgumentException.ThrowIfNullOrWhiteSpace(monitorName);
        ArgumentNullException.ThrowIfNull(properties);

        // Returns null when Information logging is off, so callers must accept a missing monitor.
        return !logger.IsEnabled(LogLevel.Information)
            ? null
            : new DispatcherJankMonitor(dispatcher, logger, monitorName, sessionId, properties);
    }

    public void Dispose()
    {
        // Exchange returns the previous value, so a second Dispose call sees 1 and returns without
        // queuing another stop.
        if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
        {
            return;
        }

        // The timer belongs to the dispatcher thread, so it is stopped there; ticks that arrive
        // earlier also stop it once they see disposal.
        _dispatcher.TryRunOrBeginInvoke(DispatcherPriority.Render, StopTimer);
    }

    private bool IsDisposed => Volatile.Read(in _disposeStarted) != 0;

    private void Start()
    {
        _dispatcher.TryRunOrBeginInvoke(DispatcherPriority.Render, StartTimer);
    }

    private void StartTimer()
    {
        // This covers a Dispose that lands before this queued call runs, and it also prevents a
        // second timer from being created.
        if (IsDisposed || _timer is not null)
        {
            return;
        }

        // Both baselines share one timestamp, so the first delay and the first summary window are
        // both measured from the moment the timer was created.
        var now = Stopwatch.GetTimestamp();
        _lastTickTicks = now;
        _summaryStartedTicks = now;
        _timer = new DispatcherTimer(DispatcherPriority.Render, _dispatcher)
        {
            Interval = SampleInterval,
        };
        _timer.Tick += TimerTick;
        _timer.Start();
    }

    private void StopTimer()
    {
        // The field is null if the timer never started or was already stopped by an earlier tick
        // or by Dispose, so a repeated call does nothing.
        if (_timer is null)
        {
            return;
        }

        _timer.Stop();
        // Removing the handler drops the timer's reference to this monitor.
        _timer.Tick -= TimerTick;
        _timer = null;
    }

    private void TimerTick(object? sender, EventArgs e)
    {
        if (IsDisposed)
        {
            StopTimer();
            return;
        }

        var now = Stopwatch.GetTimestamp();
        var elapsedTicks = now - _lastTickTicks;
        _lastTickTicks = now;
        // Example: a tick 330 ms after the previous one is 80 ms late and counts as jank; early
        // ticks count as zero.
        var delayTicks = Math.Max(0, elapsedTicks - _sampleIntervalTicks);
        // On-time ticks count as samples too, so the average spreads the total delay over every
        // tick in the window.
        _sampleCount++;
        _totalDelayTicks += delayTicks;
        _maxDelayTicks = Math.Max(_maxDelayTicks, delayTicks);
        if (delayTicks >= _jankThresholdTicks)
        {
            _jankCount++;
        }

        // Once 5 seconds have passed the counters are summarized and reset, whether or not the
        // summary is logged.
        if (now - _summaryStartedTicks >= _summaryIntervalTicks)
        {
            LogSummary(now);
        }
    }

    private void LogSummary(long now)
    {
        // The values are copied before the reset, so the log describes the window that just ended
        // while counting restarts at now.
        var sampleCount = _sampleCount;
        var jankCount = _jankCount;
        var totalDelayTicks = _totalDelayTicks;
        var maxDelayTicks = _maxDelayTicks;
        var intervalTicks = now - _summaryStartedTicks;
        _summaryStartedTicks = now;
        _sampleCount = 0;
        _jankCount = 0;
        _totalDelayTicks = 0;
        _maxDelayTicks = 0;

        // Windows without any jank are dropped silently to keep logs quiet.
        if (jankCount <= 0 || !_logger.IsEnabled(LogLevel.Information))
        {
            return;
        }

        // Slot 1 holds the average delay; caller properties start at slot 8.
        var properties = new KeyValuePair<string, string>[_properties.Length + 8];
        properties[0] = KeyValuePair.Create("monitor", _monitorName);
        properties[2] = KeyValuePair.Create(
            "summaryIntervalMs",
            StopwatchTicksToMilliseconds(intervalTicks).ToString("0.###", CultureInfo.InvariantCulture));
        properties[3] = KeyValuePair.Create(
            "sampleIntervalMs",
            SampleInterval.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture));
        properties[4] = KeyValuePair.Create(
            "jankThresholdMs",
            JankThreshold.TotalMilliseconds.ToString("0.###", CultureInfo.InvariantCulture));
        properties[5] = KeyValuePair.Create("samples", sampleCount.ToString(CultureInfo.InvariantCulture));
        properties[6] = KeyValuePair.Create("jankSamples", jankCount.ToString(CultureInfo.InvariantCulture));
        properties[7] = KeyValuePair.Create(
            "maxDelayMs",
            StopwatchTicksToMilliseconds(maxDelayTicks).ToString("0.###", CultureInfo.InvariantCulture));
        // This slot is filled last but sits at index 1. The average uses integer division in
        // Stopwatch ticks; for example, 20 samples with 400 ms total delay give 20 ms. Max with 1
        // guards the division against a zero count.
        properties[1] = KeyValuePair.Create(
            "avgDelayMs",
            StopwatchTicksToMilliseconds(totalDelayTicks / Math.Max(1L, sampleCount)).ToString("0.###", CultureInfo.InvariantCulture));
        // Caller properties are copied in their given order after the eight fixed entries.
        Array.Copy(_properties, 0, properties, 8, _properties.Length);

        _logger.Log(
            LogLevel.Information,
            "ClientDispatcher",
            "DispatcherJankSummary",
            _sessionId,
            properties: properties);
    }

    private static long ToStopwatchTicks(TimeSpan value)
    {
        // Converts TimeSpan ticks (10^7 per second) to Stopwatch ticks; checked throws instead of
        // wrapping for very long spans.
        return checked(value.Ticks * Stopwatch.Frequency) / TimeSpan.TicksPerSecond;
    }

    private static double StopwatchTicksToMilliseconds(long ticks)
    {
        // Zero or negative counts report 0. For example, at a 10 MHz frequency, 500,000 ticks give
        // 50 ms.
        return ticks <= 0
            ? 0
            : ticks * 1000.0 / Stopwatch.Frequency;
    }
}
