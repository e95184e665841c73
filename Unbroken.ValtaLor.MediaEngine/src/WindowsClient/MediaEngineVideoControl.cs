/*
 * Plays video that a separate Media Engine runtime process decodes, inside a WPF control:
 * dependency properties hold the source and playback settings, and each source change restarts a
 * debounce timer that leads to an open. Opening captures the settings on the UI thread into an
 * OpenRequest stamped with _sourceGeneration. Any later source change, close, pause or stop
 * increments that counter, so an open already in flight gives up at its next checkpoint. Session
 * events arrive on other threads and are marshalled back through TryBeginInvokeUi, after checking
 * that the sender is still _session. Open, close, pause and stop run one at a time under
 * _mediaCommandLock, and failures of the caught exception types become PlaybackFailed events.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Unbroken.ValtaLor.MediaEngine.WindowsClient.Diagnostics;
using Unbroken.ValtaLor.MediaEngine.WindowsClient.Presentation;

namespace Unbroken.ValtaLor.MediaEngine.WindowsClient;

/// <summary>
/// Video playback surface that exposes <see cref="Image.Source" /> semantics over an isolated
/// Media Engine runtime process. The control owns its process and frame mirror lifetime;
/// <see cref="Image.Source" /> is the presentation sink.
/// </summary>
public sealed class MediaEngineVideoControl : UserControl, IDisposable
{
	/// <summary>
	/// Identifies a video source file or stream passed to <see cref="Open()" />.
	/// </summary>
	public static readonly DependencyProperty VideoUriProperty =
		DependencyProperty.Register(
			nameof(VideoUri),
			typeof(Uri),
			typeof(MediaEngineVideoControl),
			new PropertyMetadata(null, OnSourceChanged));

	/// <summary>
	/// Identifies a local video path used when <see cref="VideoUri" /> is not set.
	/// </summary>
	public static readonly DependencyProperty VideoPathProperty =
		DependencyProperty.Register(
			nameof(VideoPath),
			typeof(string),
			typeof(MediaEngineVideoControl),
			new PropertyMetadata(null, OnSourceChanged));

	/// <summary>
	/// Identifies whether an opened source starts playback immediately.
	/// </summary>
	public static readonly DependencyProperty AutoPlayProperty =
		DependencyProperty.Register(
			nameof(AutoPlay),
			typeof(bool),
			typeof(MediaEngineVideoControl),
			new PropertyMetadata(true));

	/// <summary>
	/// Identifies the Media Engine hardware-acceleration request.
	/// </summary>
	public static readonly DependencyProperty HardwareAccelerationProperty =
		DependencyProperty.Register(
			nameof(HardwareAcceleration),
			typeof(MediaEngineHardwareAcceleration),
			typeof(MediaEngineVideoControl),
			new PropertyMetadata(
				MediaEngineHardwareAcceleration.Off),
			value => MediaEngineHardwareAccelerationValidation.IsValid(
				(MediaEngineHardwareAcceleration)value!));

	/// <summary>
	/// Identifies Media Engine playback volume.
	/// </summary>
	public static readonly DependencyProperty VolumeProperty =
		DependencyProperty.Register(
			nameof(Volume),
			typeof(double),
			typeof(MediaEngineVideoControl),
			new PropertyMetadata(1.0, OnVolumeChanged));

	/// <summary>
	/// Identifies Media Engine mute state.
	/// </summary>
	public static readonly DependencyProperty IsMutedProperty =
		DependencyProperty.Register(
			nameof(IsMuted),
			typeof(bool),
			typeof(MediaEngineVideoControl),
			new PropertyMetadata(false, OnIsMutedChanged));

	/// <summary>
	/// Identifies the current media player position.
	/// </summary>
	public static readonly DependencyProperty PositionProperty =
		DependencyProperty.Register(
			nameof(Position),
			typeof(TimeSpan),
			typeof(MediaEngineVideoControl),
			new PropertyMetadata(TimeSpan.Zero, OnPositionChanged, CoercePosition));

	/// <summary>
	/// Identifies the current media source's natural playback duration.
	/// </summary>
	public static readonly DependencyProperty NaturalDurationProperty =
		DependencyProperty.Register(
			nameof(NaturalDuration),
			typeof(Duration),
			typeof(MediaEngineVideoControl),
			new PropertyMetadata(Duration.Automatic));

	/// <summary>
	/// Gets a value indicating whether a media source is open.
	/// </summary>
	public static readonly DependencyProperty IsOpenProperty =
		DependencyProperty.Register(
			nameof(IsOpen),
			typeof(bool),
			typeof(MediaEngineVideoControl),
			new PropertyMetadata(false));

	/// <summary>
	/// Gets a value indicating whether media is currently playing.
	/// </summary>
	public static readonly DependencyProperty IsPlayingProperty =
		DependencyProperty.Register(
			nameof(IsPlaying),
			typeof(bool),
			typeof(MediaEngineVideoControl),
			new PropertyMetadata(false));

	/// <summary>
	/// Identifies how the native video frame is scaled.
	/// </summary>
	public static readonly DependencyProperty StretchProperty =
		DependencyProperty.Register(
			nameof(Stretch),
			typeof(Stretch),
			typeof(MediaEngineVideoControl),
			new PropertyMetadata(Stretch.Uniform, OnStretchChanged));

	/// <summary>
	/// Identifies the background brush shown behind unfilled video bounds.
	/// </summary>
	public static readonly DependencyProperty VideoBackgroundProperty =
		DependencyProperty.Register(
			nameof(VideoBackground),
			typeof(Brush),
			typeof(MediaEngineVideoControl),
			new PropertyMetadata(Brushes.Black, OnVideoBackgroundChanged));

	/// <summary>
	/// Identifies whether playback loops at the natural end of the opened media.
	/// </summary>
	public static readonly DependencyProperty LoopProperty =
		DependencyProperty.Register(
			nameof(Loop),
			typeof(bool),
			typeof(MediaEngineVideoControl),
			new PropertyMetadata(true, OnLoopChanged));

	/// <summary>
	/// Identifies content displayed above the video surface.
	/// </summary>
	public static readonly DependencyProperty OverlayContentProperty =
		DependencyProperty.Register(
			nameof(OverlayContent),
			typeof(object),
			typeof(MediaEngineVideoControl),
			new PropertyMetadata(null, OnOverlayContentChanged));

	/// <summary>
	/// Only SetSafeVideoFrame writes through this key; outside code can read the value through
	/// SafeVideoFrameProperty but cannot set it.
	/// </summary>
	private static readonly DependencyPropertyKey SafeVideoFramePropertyKey =
		DependencyProperty.RegisterReadOnly(
			nameof(SafeVideoFrame),
			typeof(ImageSource),
			typeof(MediaEngineVideoControl),
			new PropertyMetadata());

	/// <summary>
	/// Gets the stable WPF image source mirrored from the current Media Engine frame.
	/// </summary>
	public static readonly DependencyProperty SafeVideoFrameProperty =
		SafeVideoFramePropertyKey.DependencyProperty;

	/// <summary>
	/// Shared by every instance and incremented once per construction, so each control gets a
	/// distinct _controlId for its log entries.
	/// </summary>
	private static long _nextControlId;

	/// <summary>
	/// While the session reports Playing, Position is refreshed from the session at this period; a
	/// paused or ended session is not polled.
	/// </summary>
	private static readonly TimeSpan PositionUpdateInterval = TimeSpan.FromMilliseconds(100);

	/// <summary>
	/// Hosts _image underneath and _overlay on top in the same cell, so the overlay covers the
	/// whole video area.
	/// </summary>
	private readonly Grid _root = new();
	private readonly ThreadSeparatedImage _image = new();
	private readonly ContentControl _overlay = new();
	/// <summary>
	/// ScheduleOpen restarts this timer on every source change, so a burst of changes to VideoUri
	/// and VideoPath inside 150 ms leads to a single open once the burst ends.
	/// </summary>
	private readonly DispatcherTimer _openDebounceTimer =
		new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(150) };
	private readonly DispatcherTimer _positionUpdateTimer =
		new(DispatcherPriority.Background) { Interval = PositionUpdateInterval };
	/// <summary>
	/// Session factory; the public constructor passes host.CreateSessionAsync, and the internal
	/// constructor accepts any other delegate with the same shape.
	/// </summary>
	private readonly Func<MediaEngineHost, MediaEngineHardwareAcceleration,
		CancellationToken, Task<MediaEngineSession>> _createSession;
	private readonly string _controlId =
		Interlocked.Increment(ref _nextControlId).ToString(CultureInfo.InvariantCulture);
	/// <summary>
	/// A single-slot lock that the private OpenAsync, the private CloseAsync, PauseCoreAsync and
	/// StopCoreAsync hold for their whole bodies; PlayAsync and the volume, mute, loop and position
	/// callbacks do not take it.
	/// </summary>
	private readonly SemaphoreSlim _mediaCommandLock = new(1, 1);

	/// <summary>
	/// Created on the first session launch using that host's logger, and disposed only in Dispose.
	/// </summary>
	private DispatcherJankMonitor? _uiDispatcherJankMonitor;
	/// <summary>
	/// The session this control currently drives; every session event handler compares its sender
	/// against this field to drop events from replaced or discarded sessions.
	/// </summary>
	private MediaEngineSession? _session;
	/// <summary>
	/// Remembered so the SourceChanged subscription can be removed when the session switches
	/// presenters or is detached.
	/// </summary>
	private SharedMemoryFramePresenter? _subscribedFramePresenter;
	/// <summary>
	/// True only while UpdatePositionValue writes Position, so OnPositionChanged does not send the
	/// session's own position back to it as a seek.
	/// </summary>
	private bool _isUpdatingPositionFromSession;
	/// <summary>
	/// Set to 1 once through Interlocked.Exchange, so only the first Dispose call does any work.
	/// </summary>
	private int _disposeStarted;
	/// <summary>
	/// Goes from 0 to 1 once and never back, so enabling is one-way for the life of the control.
	/// </summary>
	private int _safeVideoFrameEnabled;
	/// <summary>
	/// Requests are checked against this counter. Example: a request captured while it is 4 turns
	/// stale when VideoPath changes and bumps it to 5, and IsCurrentRequest then fails at the next
	/// checkpoint.
	/// </summary>
	private long _sourceGeneration;

	/// <summary>
	/// Initializes the process-backed video control.
	/// </summary>
	public MediaEngineVideoControl()
		: this((host, acceleration, cancellationToken) =>
			host.CreateSessionAsync(acceleration, cancellationToken))
	{
	}

	/// <summary>
	/// Builds the visual tree once. Stretch and VideoBackground are copied in here because their
	/// change callbacks do not run for default values.
	/// </summary>
	internal MediaEngineVideoControl(
		Func<MediaEngineHost, MediaEngineHardwareAcceleration,
			CancellationToken, Task<MediaEngineSession>> createSession)
	{
		ArgumentNullException.ThrowIfNull(createSession);
		_createSession = createSession;
		_image.Stretch = Stretch;
		_image.HorizontalAlignment = HorizontalAlignment.Stretch;
		_image.VerticalAlignment = VerticalAlignment.Stretch;
		// Keeps the overlay from taking mouse input, so clicks reach the video area underneath.
		_overlay.IsHitTestVisible = false;
		_root.Background = VideoBackground;
		_root.Children.Add(_image);
		_root.Children.Add(_overlay);
		Content = _root;
		_openDebounceTimer.Tick += OpenDebounceTimerTick;
		_positionUpdateTimer.Tick += PositionUpdateTimerTick;
	}

	/// <summary>
	/// GetSource prefers this over VideoPath whenever it is set; a change to either property goes
	/// through OnSourceChanged and schedules an open or a close.
	/// </summary>
	public Uri? VideoUri
	{
		get => (Uri?)GetValue(VideoUriProperty);
		set => SetValue(VideoUriProperty, value);
	}

	public string? VideoPath
	{
		get => (string?)GetValue(VideoPathProperty);
		set => SetValue(VideoPathProperty, value);
	}

	public bool AutoPlay
	{
		get => (bool)GetValue(AutoPlayProperty);
		set => SetValue(AutoPlayProperty, value);
	}

	public MediaEngineHardwareAcceleration HardwareAcceleration
	{
		get =>
			(MediaEngineHardwareAcceleration)GetValue(HardwareAccelerationProperty);
		set => SetValue(HardwareAccelerationProperty, value);
	}

	/// <summary>
	/// Stored unclamped; ToProtocolVolume clamps it to 0..1 and scales it to a percentage only when
	/// the value is sent to a session.
	/// </summary>
	public double Volume
	{
		get => (double)GetValue(VolumeProperty);
		set => SetValue(VolumeProperty, value);
	}

	public bool IsMuted
	{
		get => (bool)GetValue(IsMutedProperty);
		set => SetValue(IsMutedProperty, value);
	}

	/// <summary>
	/// Setting this while a live session exists sends a seek; negative values are coerced to zero,
	/// and the session also writes it back during playback.
	/// </summary>
	public TimeSpan Position
	{
		get => (TimeSpan)GetValue(PositionProperty);
		set => SetValue(PositionProperty, value);
	}

	/// <summary>
	/// Set from SessionStatusChanged; it stays Automatic until the session reports a positive
	/// duration.
	/// </summary>
	public Duration NaturalDuration
	{
		get => (Duration)GetValue(NaturalDurationProperty);
		private set => SetValue(NaturalDurationProperty, value);
	}

	/// <summary>
	/// Mirrors the session state and is true for Opening, Open, Paused, Playing and Ended.
	/// </summary>
	public bool IsOpen
	{
		get => (bool)GetValue(IsOpenProperty);
		private set => SetValue(IsOpenProperty, value);
	}

	public bool IsPlaying
	{
		get => (bool)GetValue(IsPlayingProperty);
		private set => SetValue(IsPlayingProperty, value);
	}

	/// <summary>
	/// Gets or sets how the native video frame is sized within this control.
	/// </summary>
	public Stretch Stretch
	{
		get => (Stretch)GetValue(StretchProperty);
		set => SetValue(StretchProperty, value);
	}

	/// <summary>
	/// Gets or sets the background brush shown behind unfilled video bounds.
	/// </summary>
	public Brush? VideoBackground
	{
		get => (Brush?)GetValue(VideoBackgroundProperty);
		set => SetValue(VideoBackgroundProperty, value);
	}

	/// <summary>
	/// Gets or sets whether playback loops at the natural end of the opened media.
	/// </summary>
	public bool Loop
	{
		get => (bool)GetValue(LoopProperty);
		set => SetValue(LoopProperty, value);
	}

	/// <summary>
	/// Gets or sets content displayed above the video surface.
	/// </summary>
	public object? OverlayContent
	{
		get => GetValue(OverlayContentProperty);
		set => SetValue(OverlayContentProperty, value);
	}

	/// <summary>
	/// Gets the stable WPF image source mirrored from the current Media Engine frame.
	/// </summary>
	/// <remarks>
	/// Call <see cref="EnsureSafeVideoFrameEnabled" /> before the Media Engine session is
	/// created to enable mirrored-frame extraction.
	/// </remarks>
	public ImageSource? SafeVideoFrame => (ImageSource?)GetValue(SafeVideoFrameProperty);

	/// <summary>
	/// All of these are raised on the UI thread, and each On-prefixed event fires at the same
	/// points as its unprefixed twin.
	/// </summary>
	public event EventHandler? PlaybackStarted;
	public event EventHandler? PlaybackEnded;
	public event EventHandler<MediaEnginePlaybackFailedEventArgs>? PlaybackFailed;
	public event EventHandler? FormatChanged;
	public event EventHandler? SafeVideoFrameChanged;
	public event EventHandler? OnPlaybackEnded;
	public event EventHandler<MediaEnginePlaybackFailedEventArgs>? OnPlaybackFailed;
	public event EventHandler? OnPlaybackStarted;

	/// <summary>
	/// Gets or sets the host used when the next session launches the runtime.
	/// </summary>
	public MediaEngineHost? Host { get; set; }

	/// <summary>
	/// Gets a value indicating whether sentinel-frame mirroring has been enabled.
	/// </summary>
	public bool IsSafeVideoFrameEnabled =>
		Volatile.Read(ref _safeVideoFrameEnabled) != 0;

	/// <summary>
	/// Gets the current Media Engine session, if any.
	/// </summary>
	public MediaEngineSession? Session => _session;

	/// <summary>
	/// Enables sentinel-frame mirroring and <see cref="SafeVideoFrame" /> publication.
	/// Call before the Media Engine session is created.
	/// </summary>
	public void EnsureSafeVideoFrameEnabled()
	{
		// The exchange makes enabling idempotent: only the first call goes on. An existing session
		// is enabled right away, and EnsureSessionAsync enables any session created later.
		if (IsDisposed || Interlocked.Exchange(ref _safeVideoFrameEnabled, 1) != 0)
		{
			return;
		}

		Volatile.Read(ref _session)
			?.EnsureSafeFrameEnabled(Dispatcher);
	}

	/// <summary>
	/// Opens <see cref="VideoPath" /> or <see cref="VideoUri" />.
	/// </summary>
	public void Open() => _ = RunMediaCommandAsync(() => OpenAsync());

	/// <summary>
	/// Opens the configured source while preserving current playback state.
	/// </summary>
	public async Task OpenAsync(CancellationToken cancellationToken = default)
	{
		// Stopping the debounce first keeps a pending tick from sending a second open for the same
		// source. Capture then reads dependency properties on the UI thread.
		await StopOpenDebounceTimerAsync(cancellationToken).ConfigureAwait(false);
		OpenRequest? request = await CaptureOpenRequestAsync(cancellationToken).ConfigureAwait(false);
		await OpenAsync(request, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Checks the request's generation at three checkpoints (before the session, after the session,
	/// before opening), because each await can let a newer source change, close, pause or stop run
	/// first.
	/// </summary>
	private async Task OpenAsync(OpenRequest? request, CancellationToken cancellationToken)
	{
		if (request is null)
		{
			Log.Control(
				this,
				LogLevel.Debug,
				"OpenSkippedNoSource");
			return;
		}

		Log.OpenRequested(this, request);
		// Log before waiting, since another open or close may hold the lock for as long as a
		// process launch or shutdown takes.
		await _mediaCommandLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			if (!IsCurrentRequest(request))
			{
				Log.OpenSkippedStale(this, request, "before-session");
				return;
			}

			// Reuses the current session when the acceleration matches, or else launches a
			// replacement; see EnsureSessionAsync.
			MediaEngineSession session = await EnsureSessionAsync(
				request.HardwareAcceleration,
				cancellationToken).ConfigureAwait(false);
			if (!IsCurrentRequest(request))
			{
				Log.OpenSkippedStale(this, request, "after-session");
				// The session is discarded whether it was reused or newly launched; because it is
				// current, discarding it also resets the visible playback state.
				await DiscardSessionAsync(session).ConfigureAwait(false);
				return;
			}

			// Volume, mute and loop are sent before the open, so media starts with the settings
			// that were captured in the request.
			await session.SetVolumeAsync(request.VolumePercent, cancellationToken)
				.ConfigureAwait(false);
			await session.SetMuteAsync(request.IsMuted, cancellationToken)
				.ConfigureAwait(false);
			await session.SetLoopAsync(request.Loop, cancellationToken)
				.ConfigureAwait(false);
			if (!IsCurrentRequest(request))
			{
				Log.OpenSkippedStale(this, request, "before-open");
				await DiscardSessionAsync(session).ConfigureAwait(false);
				return;
			}

			await session.OpenAsync(
				request.Source,
				request.AutoPlay,
				cancellationToken).ConfigureAwait(false);
			// The UI refresh is queued rather than awaited; it runs only if this session is still
			// current and not stale when the dispatcher gets to it.
			_ = TryBeginInvokeUi(() =>
			{
				if (IsCurrentLiveSession(session))
				{
					UpdatePositionFromSession(session);
					UpdatePositionTimer(session);
				}
			});
			Log.OpenCommandSent(this, session.SessionId, request);
		}
		finally
		{
			// Released in finally, so a failed or cancelled step cannot leave later commands
			// waiting forever.
			_ = _mediaCommandLock.Release();
		}
	}

	/// <summary>
	/// Resumes playback.
	/// </summary>
	public void Play() => _ = RunMediaCommandAsync(() => PlayAsync());

	/// <summary>
	/// Resumes playback asynchronously.
	/// </summary>
	public async Task PlayAsync(CancellationToken cancellationToken = default)
	{
		// Without a live session it opens the current source and then plays only when AutoPlay was
		// false, since an AutoPlay open already starts playback. With no source, request is null
		// and null != false is true, so it returns without playing.
		MediaEngineSession? session = _session;
		if (session is null || session.IsStale)
		{
			await StopOpenDebounceTimerAsync(cancellationToken).ConfigureAwait(false);
			OpenRequest? request = await CaptureOpenRequestAsync(cancellationToken)
				.ConfigureAwait(false);
			await OpenAsync(request, cancellationToken).ConfigureAwait(false);
			if (_session is not { } openedSession
				|| openedSession.IsStale
				|| request?.AutoPlay != false)
			{
				return;
			}

			await openedSession.PlayAsync(cancellationToken).ConfigureAwait(false);
			return;
		}

		// A live session is told to play directly, without taking the command lock.
		await session.PlayAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Pauses playback.
	/// </summary>
	public void Pause() => _ = RunMediaCommandAsync(PauseCoreAsync);

	/// <summary>
	/// Sets the player position.
	/// </summary>
	public void Seek(TimeSpan position) => Position = position;

	/// <summary>
	/// Stops playback and resets the player position to zero.
	/// </summary>
	public void Stop() => _ = RunMediaCommandAsync(StopCoreAsync);

	/// <summary>
	/// Mutes playback.
	/// </summary>
	public void Mute() => IsMuted = true;

	/// <summary>
	/// Sets playback volume in the 0.0 to 1.0 range.
	/// </summary>
	/// <param name="volume">Requested volume; values outside the accepted range
	/// are clamped by the control.</param>
	public void SetVolume(double volume) => Volume = volume;

	/// <summary>
	/// Closes media.
	/// </summary>
	public void Close() => _ = RunMediaCommandAsync(() => CloseAsync());

	/// <summary>
	/// Closes media and stops the Media Engine process.
	/// </summary>
	public async Task CloseAsync(CancellationToken cancellationToken = default)
	{
		// Incrementing the generation makes any in-flight open stale, and the new value lets the
		// close reset the UI only if nothing changes the source again meanwhile.
		await StopOpenDebounceTimerAsync(cancellationToken).ConfigureAwait(false);
		var generation = Interlocked.Increment(ref _sourceGeneration);
		await CloseAsync(generation, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Only the session teardown runs under the command lock; the generation was already taken by
	/// the caller.
	/// </summary>
	private async Task CloseAsync(long generation, CancellationToken cancellationToken)
	{
		Log.Control(
			this,
			LogLevel.Debug,
			"CloseRequested",
			properties: [
				KeyValuePair.Create(
					"generation",
					generation.ToString(CultureInfo.InvariantCulture))]);
		await _mediaCommandLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		try
		{
			await CloseCurrentSessionAsync(generation, cancellationToken).ConfigureAwait(false);
		}
		finally
		{
			_ = _mediaCommandLock.Release();
		}
	}

	/// <summary>
	/// Invalidating first means an open that is waiting on the lock, or already in flight, will not
	/// start playback after the pause.
	/// </summary>
	private async Task PauseCoreAsync()
	{
		await InvalidatePendingOpenAsync(CancellationToken.None).ConfigureAwait(false);
		await _mediaCommandLock.WaitAsync(CancellationToken.None).ConfigureAwait(false);
		try
		{
			if (_session is { IsStale: false } session)
			{
				await session.PauseAsync(CancellationToken.None).ConfigureAwait(false);
			}
		}
		finally
		{
			_ = _mediaCommandLock.Release();
		}
	}

	/// <summary>
	/// Same order as PauseCoreAsync: pending opens are invalidated before the lock is taken.
	/// </summary>
	private async Task StopCoreAsync()
	{
		await InvalidatePendingOpenAsync(CancellationToken.None).ConfigureAwait(false);
		await _mediaCommandLock.WaitAsync(CancellationToken.None).ConfigureAwait(false);
		try
		{
			if (_session is { IsStale: false } session)
			{
				await session.StopAsync(CancellationToken.None).ConfigureAwait(false);
			}
		}
		finally
		{
			_ = _mediaCommandLock.Release();
		}
	}

	/// <summary>
	/// Runs inline on the UI thread; otherwise it is queued at Send priority and awaited.
	/// </summary>
	private async Task InvalidatePendingOpenAsync(CancellationToken cancellationToken)
	{
		if (Dispatcher.CheckAccess())
		{
			InvalidatePendingOpenCore();
			return;
		}

		await Dispatcher.InvokeAsync(
			InvalidatePendingOpenCore,
			DispatcherPriority.Send,
			cancellationToken).Task.ConfigureAwait(false);
	}

	/// <summary>
	/// The timer belongs to the UI dispatcher, so it is stopped there, inline or through an awaited
	/// Send-priority call.
	/// </summary>
	private async Task StopOpenDebounceTimerAsync(CancellationToken cancellationToken)
	{
		if (Dispatcher.CheckAccess())
		{
			_openDebounceTimer.Stop();
			return;
		}

		await Dispatcher.InvokeAsync(
			_openDebounceTimer.Stop,
			DispatcherPriority.Send,
			cancellationToken).Task.ConfigureAwait(false);
	}

	/// <summary>
	/// Clears _session before any await so the session's handlers ignore its late events. The UI is
	/// reset only if no newer generation or session appeared while the close was running.
	/// </summary>
	private async Task CloseCurrentSessionAsync(
		long generation, CancellationToken cancellationToken)
	{
		if (_session is null)
		{
			Log.Control(
				this,
				LogLevel.Debug,
				"CloseSkippedNoSession");
			return;
		}

		MediaEngineSession session = _session;
		_session = null;
		DetachSessionHandlers(session);
		// Read before closing so a usable position remains if CloseAsync throws; it is refreshed
		// after a successful close.
		TimeSpan finalPosition = session.Position;
		try
		{
			ClearSafeVideoFrame();
			await session.CloseAsync(cancellationToken).ConfigureAwait(false);
			finalPosition = session.Position;
		}
		finally
		{
			// The session is disposed and the UI reset is attempted even when the close throws or
			// is cancelled; the exception still reaches the caller.
			session.Dispose();
			await Dispatcher.InvokeAsync(() =>
			{
				if (generation == Interlocked.Read(ref _sourceGeneration)
					&& _session is null)
				{
					ResetPlaybackState(finalPosition);
				}
			});
		}
	}

	/// <summary>
	/// Must run on the UI thread. The timer stops first so a tick cannot overwrite the reset
	/// position; the image source is left alone once Dispose has run.
	/// </summary>
	private void ResetPlaybackState(TimeSpan position)
	{
		_positionUpdateTimer.Stop();
		UpdatePositionValue(position);
		NaturalDuration = Duration.Automatic;
		_image.NaturalSize = default;
		if (!IsDisposed)
		{
			_image.Source = null;
		}
		SetSafeVideoFrame(null);
		IsOpen = false;
		IsPlaying = false;
	}

	/// <summary>
	/// Setting the disposed flag first makes pending requests stale and blocks new UI dispatch. The
	/// close is started but not awaited, while _image is disposed at once.
	/// </summary>
	public void Dispose()
	{
		if (Interlocked.Exchange(ref _disposeStarted, 1) != 0)
		{
			return;
		}

		_openDebounceTimer.Stop();
		_openDebounceTimer.Tick -= OpenDebounceTimerTick;
		_positionUpdateTimer.Stop();
		_positionUpdateTimer.Tick -= PositionUpdateTimerTick;
		_uiDispatcherJankMonitor?.Dispose();
		ClearSafeVideoFrame();
		_ = RunMediaCommandAsync(() => CloseAsync());
		_image.Dispose();
	}

	/// <summary>
	/// Three cases: a live session with the same acceleration is reused; a stale one is discarded
	/// before launching; a live one with different acceleration is replaced only after the new
	/// launch succeeds.
	/// </summary>
	private async Task<MediaEngineSession> EnsureSessionAsync(
		MediaEngineHardwareAcceleration hardwareAcceleration,
		CancellationToken cancellationToken)
	{
		MediaEngineSession? existingSession = _session;
		if (existingSession is not null)
		{
			if (!existingSession.IsStale &&
				existingSession.HardwareAcceleration == hardwareAcceleration)
			{
				Log.Control(
					this,
					LogLevel.Debug,
					"ReuseSession",
					sessionId: existingSession.SessionId);
				return existingSession;
			}

			if (existingSession.IsStale)
			{
				await DiscardSessionAsync(existingSession).ConfigureAwait(false);
				existingSession = null;
			}
		}

		// A missing Host throws InvalidOperationException, which RunMediaCommandAsync reports
		// through PlaybackFailed.
		var host = Host
			?? throw new InvalidOperationException("MediaEngineVideoControl.Host must be set before playback.");
		EnsureUiDispatcherJankMonitor(host);
		MediaEngineSession session = await _createSession(
			host,
			hardwareAcceleration,
			cancellationToken).ConfigureAwait(false);
		try
		{
			// Cancellation or a failure after the launch discards the new session and rethrows,
			// leaving _session as it was.
			cancellationToken.ThrowIfCancellationRequested();
			if (existingSession is not null)
			{
				// Close the old process only after the replacement launch finishes;
				// an unsupported acceleration request does not disturb current media.
				await DiscardSessionAsync(existingSession).ConfigureAwait(false);
			}
		}
		catch
		{
			await DiscardSessionAsync(session).ConfigureAwait(false);
			throw;
		}

		// Handlers are attached before the field is assigned, so events raised in between fail the
		// current-session checks and are dropped.
		AttachSessionHandlers(session);
		_session = session;
		// Each new session inherits the one-way safe-frame flag.
		if (IsSafeVideoFrameEnabled)
		{
			session.EnsureSafeFrameEnabled(Dispatcher);
		}

		Log.Control(
			this,
			LogLevel.Debug,
			"SessionCreated",
			sessionId: session.SessionId);
		return session;
	}

	/// <summary>
	/// Only the first session launch creates the monitor, so later sessions do not replace it even
	/// if Host changes.
	/// </summary>
	private void EnsureUiDispatcherJankMonitor(MediaEngineHost host)
	{
		if (_uiDispatcherJankMonitor is null)
		{
			_uiDispatcherJankMonitor = DispatcherJankMonitor.Start(
				Dispatcher,
				host.Logger,
				"VideoControlUi",
				null,
				[KeyValuePair.Create("controlId", _controlId)]);
		}
	}

	/// <summary>
	/// Registration of the presentation consumer is paired with UnregisterPresentationConsumer in
	/// DetachSessionHandlers.
	/// </summary>
	private void AttachSessionHandlers(MediaEngineSession session)
	{
		session.RegisterPresentationConsumer();
		session.FormatChanged += SessionFormatChanged;
		session.StatusChanged += SessionStatusChanged;
		session.PlaybackStarted += SessionPlaybackStarted;
		session.PlaybackEnded += SessionPlaybackEnded;
		session.PlaybackFailed += SessionPlaybackFailed;
		session.SafeFrameSourceChanged += SessionSafeFrameSourceChanged;
	}

	/// <summary>
	/// Also drops the frame presenter subscription that SessionFormatChanged added, so the old
	/// presenter stops calling into this control.
	/// </summary>
	private void DetachSessionHandlers(MediaEngineSession session)
	{
		session.FormatChanged -= SessionFormatChanged;
		session.StatusChanged -= SessionStatusChanged;
		session.PlaybackStarted -= SessionPlaybackStarted;
		session.PlaybackEnded -= SessionPlaybackEnded;
		session.PlaybackFailed -= SessionPlaybackFailed;
		session.SafeFrameSourceChanged -= SessionSafeFrameSourceChanged;
		if (_subscribedFramePresenter is not null)
		{
			_subscribedFramePresenter.SourceChanged -=
				FramePresenterSourceChanged;
			_subscribedFramePresenter = null;
		}

		session.UnregisterPresentationConsumer();
	}

	/// <summary>
	/// If the session is current, it is detached and cleared first and the UI is reset to zero
	/// position, unless a new session has been assigned by then. Close failures of the listed types
	/// are ignored, and the session is always disposed.
	/// </summary>
	private async Task DiscardSessionAsync(MediaEngineSession session)
	{
		var wasCurrent = ReferenceEquals(_session, session);
		if (wasCurrent)
		{
			DetachSessionHandlers(session);
			_session = null;
		}

		try
		{
			if (wasCurrent)
			{
				await Dispatcher.InvokeAsync(() =>
				{
					if (_session is null)
					{
						ResetPlaybackState(TimeSpan.Zero);
					}
				});
			}

			await session.CloseAsync(CancellationToken.None).ConfigureAwait(false);
		}
		catch (IOException)
		{
		}
		catch (InvalidOperationException)
		{
		}
		catch (OperationCanceledException)
		{
		}
		finally
		{
			session.Dispose();
		}
	}

	/// <summary>
	/// Dependency properties may only be read on the UI thread, so capture runs inline there, or
	/// otherwise at Send priority and awaited.
	/// </summary>
	private async Task<OpenRequest?> CaptureOpenRequestAsync(
		CancellationToken cancellationToken)
	{
		if (Dispatcher.CheckAccess())
		{
			return CaptureOpenRequest();
		}

		return await Dispatcher.InvokeAsync(
			CaptureOpenRequest,
			DispatcherPriority.Send,
			cancellationToken).Task.ConfigureAwait(false);
	}

	/// <summary>
	/// Returns null when no source is set. Example: Volume 0.456 is captured as VolumePercent 46,
	/// and the generation is read at capture time.
	/// </summary>
	private OpenRequest? CaptureOpenRequest()
	{
		var source = GetSource();
		return string.IsNullOrWhiteSpace(source)
			? null
			: new OpenRequest(
				Interlocked.Read(ref _sourceGeneration),
				source,
				AutoPlay,
				ToProtocolVolume(Volume),
				IsMuted,
				Loop,
				HardwareAcceleration);
	}

	/// <summary>
	/// VideoUri wins even if VideoPath is also set; a blank path yields null, and any other path is
	/// made absolute.
	/// </summary>
	private string? GetSource()
	{
		if (VideoUri is not null)
		{
			return VideoUri.ToString();
		}

		return string.IsNullOrWhiteSpace(VideoPath)
			? null
			: NormalizePath(VideoPath);
	}

	/// <summary>
	/// Runs on the session's thread. The new presenter is subscribed at once so that no source
	/// change is missed; the natural size, source and FormatChanged follow on the UI thread, and
	/// only if the presenter is still the session's.
	/// </summary>
	private void SessionFormatChanged(object? sender, EventArgs e)
	{
		if (sender is not MediaEngineSession session || !IsCurrentLiveSession(session))
		{
			return;
		}

		SharedMemoryFramePresenter? framePresenter = session.FramePresenter;
		if (framePresenter is not null &&
			!ReferenceEquals(_subscribedFramePresenter, framePresenter))
		{
			if (_subscribedFramePresenter is not null)
			{
				_subscribedFramePresenter.SourceChanged -=
					FramePresenterSourceChanged;
			}
			framePresenter.SourceChanged += FramePresenterSourceChanged;
			_subscribedFramePresenter = framePresenter;
		}

		Log.Control(
			this,
			LogLevel.Information,
			"FormatChanged",
			sessionId: session.SessionId);
		_ = TryBeginInvokeUi(() =>
		{
			if (!IsCurrentLiveSession(session)
				|| framePresenter is null
				|| !ReferenceEquals(session.FramePresenter, framePresenter))
			{
				return;
			}

			_image.NaturalSize = new Size(
				framePresenter.DisplayWidth,
				framePresenter.DisplayHeight);
			ApplyPresenterSource(session, framePresenter);
			FormatChanged?.Invoke(this, EventArgs.Empty);
		});
	}

	/// <summary>
	/// Every state outside the listed five leaves IsOpen false; the position timer is then started
	/// or stopped to match Playing.
	/// </summary>
	private void SessionStatusChanged(object? sender, EventArgs e)
	{
		if (sender is not MediaEngineSession session || !IsCurrentLiveSession(session))
		{
			return;
		}

		_ = TryBeginInvokeUi(() =>
		{
			if (!IsCurrentLiveSession(session))
			{
				return;
			}

			UpdatePositionFromSession(session);
			// A zero or negative duration from the session is shown as Automatic.
			NaturalDuration = session.NaturalDuration > TimeSpan.Zero
				? new Duration(session.NaturalDuration)
				: Duration.Automatic;
			IsPlaying = session.State == MediaEnginePlaybackState.Playing;
			IsOpen = session.State is
				MediaEnginePlaybackState.Opening or
				MediaEnginePlaybackState.Open or
				MediaEnginePlaybackState.Paused or
				MediaEnginePlaybackState.Playing or
				MediaEnginePlaybackState.Ended;
			UpdatePositionTimer(session);
		});
	}

	private void SessionPlaybackStarted(object? sender, EventArgs e)
	{
		if (sender is not MediaEngineSession session || !IsCurrentLiveSession(session))
		{
			return;
		}

		_ = TryBeginInvokeUi(() =>
		{
			if (!IsCurrentLiveSession(session))
			{
				return;
			}

			PlaybackStarted?.Invoke(this, EventArgs.Empty);
			OnPlaybackStarted?.Invoke(this, EventArgs.Empty);
		});
	}

	/// <summary>
	/// Unlike the started handler, the sender is checked only on the UI thread and only by
	/// reference, so a stale but still current session can report its end.
	/// </summary>
	private void SessionPlaybackEnded(object? sender, EventArgs e)
	{
		var session = sender as MediaEngineSession;
		_ = TryBeginInvokeUi(() =>
		{
			if (!IsCurrentSessionReference(session))
			{
				return;
			}

			OnPlaybackEnded?.Invoke(this, EventArgs.Empty);
			PlaybackEnded?.Invoke(this, EventArgs.Empty);
		});
	}

	/// <summary>
	/// Checked on the raising thread, then the session is discarded without awaiting. The UI reset
	/// accepts a cleared _session because the discard has normally set it to null by then.
	/// </summary>
	private void SessionPlaybackFailed(
		object? sender,
		MediaEnginePlaybackFailedEventArgs e)
	{
		var session = sender as MediaEngineSession;
		if (!IsCurrentSessionReference(session))
		{
			return;
		}

		Log.Control(
			this,
			LogLevel.Error,
			"PlaybackFailed",
			sessionId: session!.SessionId,
			message: e.ErrorMessage);
		_ = DiscardSessionAsync(session);
		_ = TryBeginInvokeUi(() =>
		{
			if (!IsCurrentOrClearedSessionReference(session!))
			{
				return;
			}

			_image.Source = null;
			_image.NaturalSize = default;
			SetSafeVideoFrame(null);
			// Keeps the last position the failed session reported, instead of resetting it to
			// zero.
			UpdatePositionFromSession(session!);
			_positionUpdateTimer.Stop();
			IsOpen = false;
			IsPlaying = false;
			PlaybackFailed?.Invoke(this, e);
			OnPlaybackFailed?.Invoke(this, e);
		});
	}

	/// <summary>
	/// Sources that are null are ignored. On the UI thread the update is applied inline, saving a
	/// dispatcher round trip per frame.
	/// </summary>
	private void FramePresenterSourceChanged(object? sender, EventArgs e)
	{
		if (sender is not SharedMemoryFramePresenter framePresenter ||
			framePresenter.CurrentSource is null ||
			!ReferenceEquals(_session?.FramePresenter, framePresenter))
		{
			return;
		}

		var session = _session!;
		_ = TryRunOrBeginInvokeUi(() =>
		{
			if (!IsCurrentLiveSession(session)
				|| !ReferenceEquals(session.FramePresenter, framePresenter)
				|| framePresenter.CurrentSource is null)
			{
				return;
			}

			ApplyPresenterSource(session, framePresenter);
		});
	}

	/// <summary>
	/// The callback passed to SetSource acknowledges the presenter only if this session and
	/// presenter are still the current pair.
	/// </summary>
	private void ApplyPresenterSource(
		MediaEngineSession session,
		SharedMemoryFramePresenter framePresenter)
	{
		var source = framePresenter.CurrentSource;
		if (source is null)
		{
			return;
		}

		_image.SetSource(source, () =>
		{
			if (IsCurrentSessionReference(session) &&
				ReferenceEquals(session.FramePresenter, framePresenter))
			{
				session.AcknowledgeFramePresenter(framePresenter);
			}
		});
	}

	/// <summary>
	/// Uses the reference check only, so a stale but still current session can still publish
	/// mirrored frames.
	/// </summary>
	private void SessionSafeFrameSourceChanged(object? sender, EventArgs e)
	{
		if (sender is not MediaEngineSession session ||
			!IsCurrentSessionReference(session))
		{
			return;
		}

		SharedMemoryFrameMirror? mirror = session.FrameMirror;
		_ = TryRunOrBeginInvokeUi(() =>
		{
			if (!IsCurrentSessionReference(session) ||
				mirror is null ||
				!ReferenceEquals(session.FrameMirror, mirror))
			{
				return;
			}

			// notifyIfUnchanged is true because the mirror can reuse one bitmap, so each new frame
			// must still raise SafeVideoFrameChanged before the mirror is acknowledged.
			SetSafeVideoFrame(
				mirror.CurrentSource,
				notifyIfUnchanged: true);
			session.AcknowledgeFrameMirror(mirror);
		});
	}

	/// <summary>
	/// Publishes a stable frame object. Unlike dependency metadata, the
	/// changed notification is optional so a monotonically updated
	/// WriteableBitmap can reuse one dispatcher round trip per wakeup.
	/// </summary>
	/// <param name="source">Stable WPF image source for the current frame.</param>
	/// <param name="notifyIfUnchanged">
	/// When true, raises the changed event even if <paramref name="source" /> reference is unchanged.
	/// </param>
	internal void SetSafeVideoFrame(
		ImageSource? source,
		bool notifyIfUnchanged = false)
	{
		if (SafeVideoFrame == source && !notifyIfUnchanged)
		{
			return;
		}

		// Pixel mutations on a stable WriteableBitmap intentionally do not
		// raise dependency-change notifications; callers opt into event-only
		// updates so high-rate video needs one dispatcher round trip per frame.
		SetValue(SafeVideoFramePropertyKey, source);
		SafeVideoFrameChanged?.Invoke(this, EventArgs.Empty);
	}

	/// <summary>
	/// Called from worker threads during close and on the UI thread during Dispose; off the UI
	/// thread it queues the clear and does not wait for it.
	/// </summary>
	private void ClearSafeVideoFrame()
	{
		if (Dispatcher.CheckAccess())
		{
			SetSafeVideoFrame(null);
			return;
		}

		_ = Dispatcher.TryBeginInvoke(
			DispatcherPriority.Send,
			() => SetSafeVideoFrame(null));
	}

	/// <summary>
	/// Forwarded only when a live session exists; otherwise the value is picked up by the next
	/// CaptureOpenRequest. Failures go through RunMediaCommandAsync without taking the command
	/// lock.
	/// </summary>
	private static void OnVolumeChanged(
		DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var control = (MediaEngineVideoControl)d;
		if (control._session is { IsStale: false } session)
		{
			_ = control.RunMediaCommandAsync(
				() => session.SetVolumeAsync(ToProtocolVolume((double)e.NewValue)));
		}
	}

	/// <summary>
	/// Same forwarding rule as OnVolumeChanged.
	/// </summary>
	private static void OnIsMutedChanged(
		DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var control = (MediaEngineVideoControl)d;
		if (control._session is { IsStale: false } session)
		{
			_ = control.RunMediaCommandAsync(() => session.SetMuteAsync((bool)e.NewValue));
		}
	}

	/// <summary>
	/// Position writes made by UpdatePositionValue are skipped here, so only user-initiated changes
	/// become seeks.
	/// </summary>
	private static void OnPositionChanged(
		DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		if (d is not MediaEngineVideoControl control || control._isUpdatingPositionFromSession)
		{
			return;
		}

		if (control._session is { IsStale: false } session)
		{
			_ = control.RunMediaCommandAsync(() => session.SeekAsync((TimeSpan)e.NewValue));
		}
	}

	/// <summary>
	/// Example: a position of minus two seconds becomes zero, while zero and positive values pass
	/// through unchanged.
	/// </summary>
	private static object CoercePosition(DependencyObject d, object value)
	{
		return value is TimeSpan position && position < TimeSpan.Zero
			? TimeSpan.Zero
			: value;
	}

	/// <summary>
	/// Reads control.Loop, which already holds the new value when this callback runs.
	/// </summary>
	private static void OnLoopChanged(
		DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var control = (MediaEngineVideoControl)d;
		if (control._session is { IsStale: false } session)
		{
			_ = control.RunMediaCommandAsync(() => session.SetLoopAsync(control.Loop));
		}
	}

	private static void OnStretchChanged(
		DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		((MediaEngineVideoControl)d)._image.Stretch = (Stretch)e.NewValue;
	}

	private static void OnVideoBackgroundChanged(
		DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		((MediaEngineVideoControl)d)._root.Background = (Brush?)e.NewValue;
	}

	private static void OnOverlayContentChanged(
		DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		((MediaEngineVideoControl)d)._overlay.Content = e.NewValue;
	}

	/// <summary>
	/// The generation is bumped at once, before the debounce fires, so an open already in flight is
	/// abandoned at its next checkpoint.
	/// </summary>
	private static void OnSourceChanged(
		DependencyObject d, DependencyPropertyChangedEventArgs e)
	{
		var control = (MediaEngineVideoControl)d;
		var generation = Interlocked.Increment(ref control._sourceGeneration);
		control.ScheduleOpen(generation);
	}

	/// <summary>
	/// Clamps, scales to a percentage, then rounds half to even. Examples: 1.7 becomes 100, -0.2
	/// becomes 0, and 0.125 gives 12.5, which rounds to 12.
	/// </summary>
	private static int ToProtocolVolume(double volume)
	{
		return (int)Math.Round(Math.Clamp(volume, 0.0, 1.0) * 100.0);
	}

	private bool IsCurrentLiveSession(MediaEngineSession? session) =>
		IsCurrentSessionReference(session) &&
		session is { IsStale: false };

	private bool IsCurrentSessionReference(MediaEngineSession? session) =>
		session is not null &&
		ReferenceEquals(_session, session);

	/// <summary>
	/// Also accepts a cleared _session, which lets the failure handler reset the UI after
	/// DiscardSessionAsync has already run.
	/// </summary>
	private bool IsCurrentOrClearedSessionReference(MediaEngineSession? session) =>
		session is not null &&
		(_session is null || ReferenceEquals(_session, session));

	/// <summary>
	/// Every request is stale once disposal has started, whatever its generation.
	/// </summary>
	private bool IsCurrentRequest(OpenRequest request) =>
		!IsDisposed
		&& request.Generation == Interlocked.Read(ref _sourceGeneration);

	/// <summary>
	/// GetFullPath resolves relative paths against the process working directory; on any of the
	/// caught exceptions the path is passed on unchanged.
	/// </summary>
	private static string NormalizePath(string path)
	{
		try
		{
			return System.IO.Path.GetFullPath(path);
		}
		catch (ArgumentException)
		{
			return path;
		}
		catch (IOException)
		{
			return path;
		}
		catch (NotSupportedException)
		{
			return path;
		}
		catch (UnauthorizedAccessException)
		{
			return path;
		}
	}

	/// <summary>
	/// A non-empty source restarts the debounce; an empty one closes right away using the
	/// generation just taken, so a later source change can still block that close's UI reset.
	/// </summary>
	private void ScheduleOpen(long generation)
	{
		if (IsDisposed)
		{
			return;
		}

		_openDebounceTimer.Stop();
		if (!string.IsNullOrWhiteSpace(GetSource()))
		{
			_openDebounceTimer.Start();
			return;
		}

		_ = RunMediaCommandAsync(
			() => CloseAsync(generation, CancellationToken.None));
	}

	/// <summary>
	/// RunMediaCommandAsync catches the listed exception types; ConfigureAwait(true) keeps the
	/// continuation on the UI thread.
	/// </summary>
	private async void OpenDebounceTimerTick(object? sender, EventArgs e)
	{
		_openDebounceTimer.Stop();
		await RunMediaCommandAsync(() => OpenAsync()).ConfigureAwait(true);
	}

	/// <summary>
	/// The timer stops itself once the session is gone or stale; otherwise UpdatePositionTimer
	/// decides whether it keeps running.
	/// </summary>
	private void PositionUpdateTimerTick(object? sender, EventArgs e)
	{
		if (_session is not { } session || !IsCurrentLiveSession(session))
		{
			_positionUpdateTimer.Stop();
			return;
		}

		UpdatePositionFromSession(session);
		UpdatePositionTimer(session);
	}

	private void UpdatePositionFromSession(MediaEngineSession session)
	{
		UpdatePositionValue(session.Position);
	}

	/// <summary>
	/// SetCurrentValue keeps any binding on Position in place, and the flag stops OnPositionChanged
	/// from turning this write into a seek.
	/// </summary>
	private void UpdatePositionValue(TimeSpan position)
	{
		_isUpdatingPositionFromSession = true;
		try
		{
			SetCurrentValue(PositionProperty, position);
		}
		finally
		{
			_isUpdatingPositionFromSession = false;
		}
	}

	/// <summary>
	/// Runs only while the live current session is Playing; the IsEnabled check avoids restarting a
	/// timer that is already running.
	/// </summary>
	private void UpdatePositionTimer(MediaEngineSession session)
	{
		if (IsDisposed ||
			!IsCurrentLiveSession(session) ||
			session.State != MediaEnginePlaybackState.Playing)
		{
			_positionUpdateTimer.Stop();
			return;
		}

		if (!_positionUpdateTimer.IsEnabled)
		{
			_positionUpdateTimer.Start();
		}
	}

	/// <summary>
	/// Only the listed types are turned into failure events. Any other exception is left on the
	/// returned task, and in OpenDebounceTimerTick it is rethrown from the async void handler.
	/// </summary>
	private async Task RunMediaCommandAsync(Func<Task> command)
	{
		try
		{
			await command().ConfigureAwait(true);
		}
		catch (IOException ex)
		{
			ReportCommandFailure(ex);
		}
		catch (InvalidOperationException ex)
		{
			ReportCommandFailure(ex);
		}
		catch (OperationCanceledException ex)
		{
			ReportCommandFailure(ex);
		}
		catch (NotSupportedException ex)
		{
			ReportCommandFailure(ex);
		}
		catch (UnauthorizedAccessException ex)
		{
			ReportCommandFailure(ex);
		}
		catch (System.ComponentModel.Win32Exception ex)
		{
			ReportCommandFailure(ex);
		}
	}

	/// <summary>
	/// Nothing is logged or raised after disposal starts; cancellations are reported as failures
	/// like any other listed exception.
	/// </summary>
	private void ReportCommandFailure(Exception ex)
	{
		if (IsDisposed)
		{
			return;
		}

		Log.Control(
			this,
			LogLevel.Error,
			"CommandFailure",
			sessionId: _session?.SessionId,
			message: ex.Message,
			exception: ex);
		var failure = new MediaEnginePlaybackFailedEventArgs(ex.Message);
		PlaybackFailed?.Invoke(this, failure);
		OnPlaybackFailed?.Invoke(this, failure);
	}

	/// <summary>
	/// Becomes true as the first step of Dispose and stays true.
	/// </summary>
	private bool IsDisposed =>
		Volatile.Read(ref _disposeStarted) != 0;

	/// <summary>
	/// Runs UI work synchronously when possible, otherwise schedules it on the UI Dispatcher.
	/// No-ops while disposal or dispatcher shutdown would make <c>BeginInvoke</c> unsafe.
	/// </summary>
	/// <param name="action">Work that must touch Dependency Properties or WPF visuals.</param>
	private bool TryRunOrBeginInvokeUi(Action action)
	{
		// Returns false when dispatch is skipped, and true once the action has run or been queued.
		ArgumentNullException.ThrowIfNull(action);
		if (ShouldSkipUiDispatch())
		{
			return false;
		}

		if (!Dispatcher.CheckAccess())
		{
			return TryBeginInvokeUi(action);
		}

		action();
		return true;
	}

	/// <summary>
	/// Queues UI work only when the consumer dispatcher still accepts work.
	/// </summary>
	private bool TryBeginInvokeUi(Action action)
	{
		ArgumentNullException.ThrowIfNull(action);

		if (ShouldSkipUiDispatch())
		{
			return false;
		}

		// Checked again inside the queued action, because disposal or dispatcher shutdown can
		// start between queuing and running.
		return Dispatcher.TryBeginInvoke(() =>
		{
			if (ShouldSkipUiDispatch())
			{
				return;
			}

			action();
		});
	}

	private bool ShouldSkipUiDispatch() =>
		IsDisposed || Dispatcher.HasShutdownStartedOrFinished();

	/// <summary>
	/// Runs on the UI thread; stopping the timer and bumping the generation together cancel both a
	/// pending debounce and an open in flight.
	/// </summary>
	private void InvalidatePendingOpenCore()
	{
		_openDebounceTimer.Stop();
		_ = Interlocked.Increment(ref _sourceGeneration);
	}

	/// <summary>
	/// Snapshot of the UI settings taken on the UI thread, so the open can proceed off that thread
	/// without reading dependency properties.
	/// </summary>
	private sealed record OpenRequest(
		long Generation,
		string Source,
		bool AutoPlay,
		int VolumePercent,
		bool IsMuted,
		bool Loop,
		MediaEngineHardwareAcceleration HardwareAcceleration);

	/// <summary>
	/// Each helper returns early when Host is null, its logger is missing, or the level is
	/// disabled.
	/// </summary>
	private static class Log
	{
		public static void OpenRequested(
			MediaEngineVideoControl control,
			OpenRequest request)
		{
			if (!IsEnabled(control, LogLevel.Debug))
			{
				return;
			}

			Control(
				control,
				LogLevel.Debug,
				"OpenRequested",
				properties: [
					KeyValuePair.Create(
						"generation",
						request.Generation.ToString(CultureInfo.InvariantCulture)),
					KeyValuePair.Create("source", DescribeSource(request.Source)),
					KeyValuePair.Create(
						"autoPlay",
						request.AutoPlay.ToString(CultureInfo.InvariantCulture))]);
		}

		public static void OpenCommandSent(
			MediaEngineVideoControl control,
			string sessionId,
			OpenRequest request)
		{
			if (!IsEnabled(control, LogLevel.Debug))
			{
				return;
			}

			Control(
				control,
				LogLevel.Debug,
				"OpenCommandSent",
				sessionId: sessionId,
				properties: [
					KeyValuePair.Create(
						"generation",
						request.Generation.ToString(CultureInfo.InvariantCulture)),
					KeyValuePair.Create("source", DescribeSource(request.Source))]);
		}

		public static void OpenSkippedStale(
			MediaEngineVideoControl control,
			OpenRequest request,
			string checkpoint)
		{
			if (!IsEnabled(control, LogLevel.Debug))
			{
				return;
			}

			Control(
				control,
				LogLevel.Debug,
				"OpenSkippedStale",
				properties: [
					KeyValuePair.Create("checkpoint", checkpoint),
					KeyValuePair.Create(
						"requestGeneration",
						request.Generation.ToString(CultureInfo.InvariantCulture)),
					KeyValuePair.Create(
						"currentGeneration",
						Interlocked.Read(ref control._sourceGeneration)
							.ToString(CultureInfo.InvariantCulture)),
					KeyValuePair.Create("source", DescribeSource(request.Source))]);
		}

		/// <summary>
		/// The controlId pair is always placed first, followed by the caller's properties in order.
		/// </summary>
		public static void Control(
			MediaEngineVideoControl control,
			LogLevel level,
			string eventName,
			string? sessionId = null,
			string? message = null,
			Exception? exception = null,
			params KeyValuePair<string, string>[] properties)
		{
			ILogger? logger = control.Host?.Logger;
			if (logger is null || !logger.IsEnabled(level))
			{
				return;
			}

			var sourceProperties = new KeyValuePair<string, string>[
				properties.Length + 1];
			sourceProperties[0] = KeyValuePair.Create(
				"controlId",
				control._controlId);
			Array.Copy(
				properties,
				0,
				sourceProperties,
				1,
				properties.Length);
			logger.Log(
				level,
				"VideoControl",
				eventName,
				sessionId,
				null,
				message,
				exception,
				sourceProperties);
		}

		private static bool IsEnabled(
			MediaEngineVideoControl control,
			LogLevel level) =>
			control.Host?.Logger.IsEnabled(level) == true;

		/// <summary>
		/// Sources are logged in reduced form: a file URI or plain path as its file name only, and
		/// any other absolute URI as scheme, host and path, which leaves out the query and
		/// fragment.
		/// </summary>
		private static string DescribeSource(string source)
		{
			if (Uri.TryCreate(source, UriKind.Absolute, out Uri? uri))
			{
				if (uri.IsFile)
				{
					string fileName = System.IO.Path.GetFileName(uri.LocalPath);
					return TrimForLog(
						string.IsNullOrWhiteSpace(fileName) ? uri.LocalPath : fileName);
				}

				return TrimForLog(uri.Scheme + "://" + uri.Host + uri.AbsolutePath);
			}

			try
			{
				var fileName = System.IO.Path.GetFileName(source);
				return string.IsNullOrWhiteSpace(fileName)
					? TrimForLog(source)
					: TrimForLog(fileName);
			}
			catch (ArgumentException)
			{
				return TrimForLog(source);
			}
			catch (NotSupportedException)
			{
				return TrimForLog(source);
			}
		}

		/// <summary>
		/// Keeps the last 160 characters; for example, a 200-character value is logged from index
		/// 40 onward, which keeps the file name end.
		/// </summary>
		private static string TrimForLog(string value)
		{
			return value.Length <= 160 ? value : value[^160..];
		}
	}
}
