extern alias LocalDbLib;

using System.Collections.Generic;
using System.Linq;
using GamesDb = LocalDbLib::Unbroken.ValtaLor.LocalDb.GamesDb;

namespace Unbroken.ValtaLor.Search
{
    /// <summary>
    /// The core's synchronous view of the local games database (009). MAME's game list is not in
    /// the database, so the MAME lookups answer "not found".
    /// </summary>
    public static class LocalDb
    {
        /// <summary>
        /// The database's name for a platform name or one of its alternate names; empty when unknown.
        /// </summary>
        public static string GetValidPlatformName(string name)
        {
            return GamesDb.GetValidPlatformNameAsync(name).GetAwaiter().GetResult();
        }

        /// <summary>
        /// A new list of the platform's alternate names; empty when the platform is unknown.
        /// </summary>
        public static List<string> GetPlatformAlternateNames(string platformName)
        {
            var platform = GamesDb.GetPlatformByNameWithAlternateNamesAsync(platformName).GetAwaiter().GetResult();
            return platform?.PlatformAlternateNames?.Select(a => a.Alternate).Where(a => !string.IsNullOrWhiteSpace(a)).ToList() ?? new List<string>();
        }

        public static MameFileResult GetMameFileResult(string applicationPath, bool includeClones)
        {
            return null;
        }

        public static void GetMameTitleAndVersion(string romFile, out string title, out string version)
        {
            title = romFile;
            version = null;
        }
    }

    /// <summary>
    /// A ROM's entry in MAME's game list.
    /// </summary>
    public class MameFileResult
    {
        public string CloneOf { get; set; }
    }
}
