/*
 * Reads Wii U title metadata from paths next to an application file. The title ID comes from an
 * app.xml in the same folder, and the title is the name of the folder two levels above the file.
 * Both methods return null on blank input, a missing file or folder, no match, or any exception.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace Unbroken.ValtaLor.Integrations.Nintendo
{
    public static class WiiUHelper
    {
        /// <summary>
        /// Reads the app.xml that sits beside appPath and returns the inner text of the first line
        /// that, once trimmed, is a single whole title_id element. For example, &lt;title_id
        /// a="b"&gt;ABC&lt;/title_id&gt; yields "ABC". An element split across lines, or sharing a
        /// line with other tags, is not matched.
        /// </summary>
        public static string? GetTitleId(string appPath)
        {
            if (string.IsNullOrWhiteSpace(appPath))
            {
                return null;
            }

            try
            {
                var directory = Path.GetDirectoryName(appPath);
                var xmlPath = Path.Combine(directory, "app.xml");

                if (!File.Exists(xmlPath))
                {
                    return null;
                }

                var textLines = File.ReadAllLines(xmlPath);

                foreach (var line in textLines)
                {
                    var matches = Regex.Match(line.Trim(), @"^\<title_id[^\>]*\>(?<id>[^\<]+)\<\/title_id\>$");
                    if (matches.Success)
                    {
                        return matches.Groups["id"].Value;
                    }
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Goes up two folders from the file. For example, root/Game/code/file gives
        /// root/Game/code, then root/Game, and returns "Game".
        /// </summary>
        public static string? GetTitle(string appPath)
        {
            if (string.IsNullOrWhiteSpace(appPath))
            {
                return null;
            }

            try
            {
                var directory = Path.GetDirectoryName(appPath);
                // GetParent returns null at a filesystem root, and the null-conditional carries
                // that into the blank check below.
                var parentFolder = Directory.GetParent(directory)?.FullName;

                if (string.IsNullOrWhiteSpace(parentFolder))
                {
                    return null;
                }

                return Path.GetFileName(parentFolder);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
