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

internal static class MediaEngineHardwareAccelerationValidation
{
    /// <summary>
    /// Only the declared members are valid; a cast number such as 5 is not.
    /// </summary>
    public static bool IsValid(MediaEngineHardwareAcceleration value) =>
        value is MediaEngineHardwareAcceleration.Off or MediaEngineHardwareAcceleration.Automatic;
}
