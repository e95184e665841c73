/*
 * Holds the Windows client's fixed default: the worker executable's file name.
 */
namespace Unbroken.ValtaLor.MediaEngine.WindowsClient;

public static class MediaEngineClientDefaults
{
    public const string WorkerExecutableName = "ValtaLor.MediaEngine.exe";
}
