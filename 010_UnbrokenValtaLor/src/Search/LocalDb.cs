using System.Collections.Generic;

namespace Unbroken.ValtaLor.Search
{
    // TEMPORARY until 009 builds: answers as if the games database knew nothing.
    public static class LocalDb
    {
        public static string GetValidPlatformName(string name) => string.Empty;

        public static List<string> GetPlatformAlternateNames(string platformName) => new List<string>();

        public static MameFileResult GetMameFileResult(string applicationPath, bool includeClones) => null;

        public static void GetMameTitleAndVersion(string romFile, out string title, out string version)
        {
            title = romFile;
            version = null;
        }
    }

    public class MameFileResult
    {
        public string CloneOf { get; set; }
    }
}
