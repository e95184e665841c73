using System.IO;
using System.Text.RegularExpressions;

namespace Unbroken.ValtaLor.Windows.Search
{
    /// <summary>
    /// Reads the RetroArch core out of a command line in the local database's form,
    /// -L "cores\&lt;core&gt;.dll".
    /// </summary>
    public static partial class LocalDbWindows
    {
        /// <summary>
        /// The core's file, relative to the RetroArch folder; empty when the command line names none.
        /// </summary>
        public static string GetRetroArchCoreFileName(string commandLine)
        {
            var match = CoreRegex().Match(commandLine ?? string.Empty);
            return match.Success ? Path.Combine("cores", match.Groups["core"].Value + ".dll") : string.Empty;
        }

        /// <summary>
        /// For a RetroArch command line, and when the core is asked for, the core's name (its file
        /// name without .dll, null when none is named); otherwise the command line itself.
        /// </summary>
        public static string GetCommandLineOrCore(bool isRetroArch, string commandLine, bool getCore)
        {
            if (!isRetroArch || !getCore)
                return commandLine;
            var match = CoreRegex().Match(commandLine ?? string.Empty);
            return match.Success ? match.Groups["core"].Value : null;
        }

        [GeneratedRegex(@"-L\s+""cores[\\/](?<core>.+?)\.dll""", RegexOptions.IgnoreCase)]
        private static partial Regex CoreRegex();
    }
}
