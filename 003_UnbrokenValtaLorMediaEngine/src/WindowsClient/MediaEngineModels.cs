namespace Unbroken.ValtaLor.MediaEngine.WindowsClient;

public enum MediaEngineHardwareAcceleration
{
    Off,
    Automatic
}

/// <summary>
/// Playback states reported to callers, listed in the same order as the protocol session states.
/// </summary>
public enum MediaEnginePlaybackState
{
    Empty,
    Opening,
    Open,
    Playing,
    Paused,
    Stopped,
    Ended,
    Failed,
    Closed
}
