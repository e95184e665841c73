/*
 * Exposes only the audio playback side of a MediaEngineSession, forwarding every member straight
 * to the wrapped session. The wrapper keeps no state of its own, so State, the events and every
 * task result all come from that session. Disposing the wrapper disposes the session as well.
 */
namespace Unbroken.ValtaLor.MediaEngine.WindowsClient;

/// <summary>
/// A background audio session: the playback calls of the <see cref="MediaEngineSession"/> it
/// owns and disposes, without the video frame surface.
/// </summary>
public sealed class MediaEngineAudioSession : IDisposable
{
    readonly MediaEngineSession _session;

    /// <summary>
    /// The constructor is internal, so instances come only from code in this assembly, which hands
    /// over the session that the wrapper then owns.
    /// </summary>
    internal MediaEngineAudioSession(MediaEngineSession session)
    {
        _session = session;
    }

    public MediaEnginePlaybackState State => _session.State;

    /// <summary>
    /// Handlers are attached to the wrapped session itself rather than re-raised, so removing one
    /// needs the same delegate instance that was added.
    /// </summary>
    public event EventHandler? StatusChanged
    {
        add => _session.StatusChanged += value;
        remove => _session.StatusChanged -= value;
    }

    public event EventHandler? PlaybackStarted
    {
        add => _session.PlaybackStarted += value;
        remove => _session.PlaybackStarted -= value;
    }

    public event EventHandler? PlaybackEnded
    {
        add => _session.PlaybackEnded += value;
        remove => _session.PlaybackEnded -= value;
    }

    public event EventHandler<MediaEnginePlaybackFailedEventArgs>? PlaybackFailed
    {
        add => _session.PlaybackFailed += value;
        remove => _session.PlaybackFailed -= value;
    }

    public event EventHandler<MediaEngineMetadataChangedEventArgs>? MetadataChanged
    {
        add => _session.MetadataChanged += value;
        remove => _session.MetadataChanged -= value;
    }

    /// <summary>
    /// Each call returns the session's own task, so exceptions and cancellation reach the caller
    /// from it unchanged.
    /// </summary>
    public Task OpenAsync(string source, bool autoPlay, CancellationToken cancellationToken = default) =>
        _session.OpenAsync(source, autoPlay, cancellationToken);

    public Task PlayAsync(CancellationToken cancellationToken = default) =>
        _session.PlayAsync(cancellationToken);

    public Task PauseAsync(CancellationToken cancellationToken = default) =>
        _session.PauseAsync(cancellationToken);

    public Task StopAsync(CancellationToken cancellationToken = default) =>
        _session.StopAsync(cancellationToken);

    public Task SeekAsync(TimeSpan position, CancellationToken cancellationToken = default) =>
        _session.SeekAsync(position, cancellationToken);

    public Task SetVolumeAsync(int volume, CancellationToken cancellationToken = default) =>
        _session.SetVolumeAsync(volume, cancellationToken);

    public Task SetMuteAsync(bool isMuted, CancellationToken cancellationToken = default) =>
        _session.SetMuteAsync(isMuted, cancellationToken);

    public Task SetLoopAsync(bool isLooping, CancellationToken cancellationToken = default) =>
        _session.SetLoopAsync(isLooping, cancellationToken);

    public Task CloseAsync(CancellationToken cancellationToken = default) =>
        _session.CloseAsync(cancellationToken);

    /// <summary>
    /// This ends the wrapped session too, including for any other code still holding a reference to
    /// it.
    /// </summary>
    public void Dispose() => _session.Dispose();
}
