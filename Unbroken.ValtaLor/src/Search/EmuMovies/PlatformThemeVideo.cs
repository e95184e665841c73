/*
 * Pairs a platform string with a video file name as settable properties.
 */
namespace Unbroken.ValtaLor.Search.EmuMovies
{
    public class PlatformThemeVideo
    {
        public string Platform { get; set; }
        public string VideoFileName { get; set; }
    }
}
