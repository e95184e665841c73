/*
 * Names the three choices for what drives frame presentation; None is zero.
 */
namespace Unbroken.ValtaLor.MediaEngine.WindowsClient.Presentation;

internal enum FramePresentationDriver
{
    None,
    LegacyDispatcherTimer,
    FrameArrival
}
