/*
 * Names the video types and builds a cached list of all five on first call.
 */
namespace Unbroken.ValtaLor.Plugins.Data;

public static class VideoTypes
{
    private static List<string>? list;

    /// <summary>
    /// These are mutable static fields, not constants. GetList reads them only when it first builds
    /// its list, so a reassignment after that is not reflected in the cached list.
    /// </summary>
    public static string VideoSnap = "Video Snap";
    public static string Trailer = "Trailer";
    public static string ThemeVideo = "Theme Video";
    public static string Recording = "Recording";
    public static string Marquee = "Marquee";

    public static List<string> GetList()
    {
        if (list is not null)
        {
            return list;
        }

        list =
        [
            Recording,
            ThemeVideo,
            Trailer,
            VideoSnap,
            Marquee
        ];

        return list;
    }
}
