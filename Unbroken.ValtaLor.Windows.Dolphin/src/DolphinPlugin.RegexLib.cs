using System.Text.RegularExpressions;

namespace Unbroken.ValtaLor.Windows.Dolphin
{
    public partial class DolphinPlugin
    {
        private static partial class RegexLib
        {
            /// <summary>
            /// Matches "Dolphin &lt;version&gt;" at the start of a line. The version allows
            /// letters, digits, dots and dashes, and anything after a space is ignored.
            /// </summary>
            [GeneratedRegex(@"^\s*Dolphin\s+(?<version>[A-Za-z0-9.\-]+)(?:\s+.*)?$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
            public static partial Regex DolphinVersionLineRegex();

            /// <summary>
            /// Digit runs and letter runs become separate tokens, so "5.0-21264a" gives 5, 0,
            /// 21264, a.
            /// </summary>
            [GeneratedRegex(@"\d+|[A-Za-z]+", RegexOptions.CultureInvariant)]
            public static partial Regex VersionTokenRegex();

            /// <summary>
            /// Requires exactly two digits after ".s" at the end of the name, ignoring case; "-01"
            /// is the "Auto" slot -1.
            /// </summary>
            [GeneratedRegex(@"\.s(?<slot>-?\d{2})$", RegexOptions.IgnoreCase)]
            public static partial Regex SaveStateSlotFileRegex();

            /// <summary>
            /// Matches a two-digit prefix, a four-character code, then the name.
            /// </summary>
            [GeneratedRegex(@"^\d{2}-[A-Za-z0-9]{4}-(?<name>.+)$", RegexOptions.CultureInvariant)]
            public static partial Regex GameCubeSaveDisplayNameRegex();
        }
    }
}
