/*
 * Builds protocol command messages, each a MediaEngineCommand with exactly one sub-command field
 * set. Every factory is a stateless expression that copies its arguments into the matching
 * sub-command. Only the hardware-acceleration option is checked; source, position, volume and
 * flags pass through unchanged, and any range rules for them are not applied here.
 */
using Unbroken.ValtaLor.MediaEngine.WindowsClient;

namespace Unbroken.ValtaLor.MediaEngine.Protocol;

internal static class MediaEngineCommands
{
    /// <summary>
    /// Maps the public acceleration option onto the wire enum. Leaving the argument out gives Off.
    /// Any value other than Off or Automatic, such as an out-of-range integer cast to the enum,
    /// throws before a command is built.
    /// </summary>
    public static MediaEngineCommand CreateSession(
        MediaEngineSessionKind kind,
        MediaEngineHardwareAcceleration hardwareAcceleration = MediaEngineHardwareAcceleration.Off) =>
        new()
        {
            CreateSession = new CreateSessionCommand
            {
                Kind = kind,
                HardwareAcceleration = hardwareAcceleration switch
                {
                    MediaEngineHardwareAcceleration.Off => MediaEngineHardwareAccelerationMode.Off,
                    MediaEngineHardwareAcceleration.Automatic => MediaEngineHardwareAccelerationMode.Automatic,
                    _ => throw new ArgumentOutOfRangeException(nameof(hardwareAcceleration))
                }
            }
        };

    /// <summary>
    /// The source string is stored as given, with no null or format check at this point.
    /// </summary>
    public static MediaEngineCommand Open(string source, bool autoPlay) =>
        new()
        {
            Open = new OpenCommand
            {
                Source = source,
                AutoPlay = autoPlay
            }
        };

    public static MediaEngineCommand Play() => new() { Play = new PlayCommand() };

    public static MediaEngineCommand Pause() => new() { Pause = new PauseCommand() };

    public static MediaEngineCommand Stop() => new() { Stop = new StopCommand() };

    /// <summary>
    /// The position is sent as a raw millisecond count, for example 90000 for one and a half
    /// minutes.
    /// </summary>
    public static MediaEngineCommand Seek(long positionMilliseconds) => new()
    {
        Seek = new SeekCommand { PositionMilliseconds = positionMilliseconds }
    };

    public static MediaEngineCommand SetVolume(int volume) => new()
    {
        SetVolume = new SetVolumeCommand { Volume = volume }
    };

    public static MediaEngineCommand SetMute(bool isMuted) => new()
    {
        SetMute = new SetMuteCommand { IsMuted = isMuted }
    };

    public static MediaEngineCommand SetLoop(bool isLooping) => new()
    {
        SetLoop = new SetLoopCommand { IsLooping = isLooping }
    };

    public static MediaEngineCommand CloseSession() => new()
    {
        CloseSession = new CloseSessionCommand()
    };

    public static MediaEngineCommand Shutdown() => new()
    {
        Shutdown = new ShutdownCommand()
    };
}
