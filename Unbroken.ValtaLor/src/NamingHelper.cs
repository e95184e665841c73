using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Unbroken.ValtaLor
{
    /// <summary>
    /// The program's folder, and the title and region rules used when matching names.
    /// </summary>
    public static class NamingHelper
    {
        private static readonly string[] Regions =
        {
            "Asia", "Australia", "Brazil", "Canada", "China", "Europe", "France", "Germany", "Hong Kong", "Italy",
            "Japan", "Korea", "Netherlands", "North America", "Russia", "Spain", "Sweden", "Taiwan", "UK", "USA", "World"
        };

        /// <summary>
        /// The folder the program runs from; stored relative paths resolve against it.
        /// </summary>
        public static string RootFolder { get; set; } = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);

        /// <summary>
        /// Lower-cases the title and turns every run of characters other than letters and digits
        /// into one space, so "Super Mario Bros. 3" and "super mario bros 3" compare equal.
        /// </summary>
        public static string GetTitleForComparing(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return string.Empty;
            }

            var builder = new StringBuilder();
            foreach (var c in title.ToLowerInvariant())
            {
                builder.Append(char.IsLetterOrDigit(c) ? c : ' ');
            }

            return Regex.Replace(builder.ToString(), " +", " ").Trim();
        }

        /// <summary>
        /// The title a file or folder name stands for: the name without its extension (a folder
        /// keeps its whole name) and without its "(...)" and "[...]" tags.
        /// </summary>
        public static string GetTitleFromPath(string path, bool isFolder)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return string.Empty;
            }

            var name = isFolder ? Path.GetFileName(Path.TrimEndingDirectorySeparator(path)) : Path.GetFileNameWithoutExtension(path);
            return Regex.Replace(name, @"\([^\)]*\)|\[[^\]]*\]", string.Empty).Trim();
        }

        /// <summary>
        /// The first "(...)" tag of the file name whose comma-separated parts are all regions, as
        /// written ("USA, Europe"); null when there is none.
        /// </summary>
        public static string GetRegionFromFileName(string fileName)
        {
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return null;
            }

            foreach (Match tag in Regex.Matches(Path.GetFileNameWithoutExtension(fileName), @"\(([^\)]*)\)"))
            {
                var parts = tag.Groups[1].Value.Split(',').Select(p => p.Trim()).ToArray();
                if (parts.All(p => Regions.Contains(p, StringComparer.OrdinalIgnoreCase)))
                {
                    return string.Join(", ", parts);
                }
            }

            return null;
        }
    }
}
