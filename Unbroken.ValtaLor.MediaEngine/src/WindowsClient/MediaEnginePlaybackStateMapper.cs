using Unbroken.ValtaLor.MediaEngine.Protocol;

namespace Unbroken.ValtaLor.MediaEngine.WindowsClient;

/// <summary>
/// Translates the wire-contract enum from <c>Unbroken.ValtaLor.MediaEngine.Protocol</c>
/// into the WPF-compatible enum the client surfaces to callers.
/// </summary>
internal static class MediaEnginePlaybackStateMapper
{
    /// <summary>
    /// Maps a wire-contract playback state onto the client's local equivalent.
    /// </summary>
    public static MediaEnginePlaybackState FromContract(MediaEngineSessionState state)
    {
        // Every wire state maps one-to-one onto a local state. Any value the switch does not list,
        // including a numeric value that a newer protocol adds, becomes Empty rather than
        // throwing. An unknown state therefore reads as "nothing loaded" instead of faulting the
        // caller. A newly added wire state has to be listed here, or it silently shows as Empty.
        return state switch
        {
            MediaEngineSessionState.Empty => MediaEnginePlaybackState.Empty,
            MediaEngineSessionState.Opening => MediaEnginePlaybackState.Opening,
            MediaEngineSessionState.OpenState => MediaEnginePlaybackState.Open,
            MediaEngineSessionState.Playing => MediaEnginePlaybackState.Playing,
            MediaEngineSessionState.Paused => MediaEnginePlaybackState.Paused,
            MediaEngineSessionState.Stopped => MediaEnginePlaybackState.Stopped,
            MediaEngineSessionState.Ended => MediaEnginePlaybackState.Ended,
            MediaEngineSessionState.Failed => MediaEnginePlaybackState.Failed,
            MediaEngineSessionState.Closed => MediaEnginePlaybackState.Closed,
            _ => MediaEnginePlaybackState.Empty,
        };
    }
}
