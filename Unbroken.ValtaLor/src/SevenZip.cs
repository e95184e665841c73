using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Unbroken.ValtaLor
{
    /// <summary>
    /// Archive work through the 7-Zip program ("7z", found on the PATH).
    /// </summary>
    public static partial class SevenZip
    {
        /// <summary>
        /// Extracts the whole archive, keeping its folders, into destination, overwriting files.
        /// Progress runs from 0 to 1; a cancel stops the program and reports failure.
        /// </summary>
        public static bool Extract(string archive, string destination, Action<double> progress = null, Func<bool> cancel = null)
        {
            return Run(progress, cancel, "x", "-y", "-bsp1", "-o" + destination, archive);
        }

        /// <summary>
        /// Renames a top folder inside the archive, with everything under it.
        /// </summary>
        public static bool RenameArchiveFolder(string archive, string oldTopFolder, string newName)
        {
            return Run(null, null, "rn", archive, oldTopFolder, newName);
        }

        private static bool Run(Action<double> progress, Func<bool> cancel, params string[] arguments)
        {
            var startInfo = new ProcessStartInfo("7z") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true };
            foreach (var argument in arguments)
                startInfo.ArgumentList.Add(argument);
            try
            {
                using var process = Process.Start(startInfo);
                process.ErrorDataReceived += (_, e) => { };
                process.BeginErrorReadLine();
                // Progress lines end in backspaces, not line breaks, while 7z runs without a console.
                var token = new StringBuilder();
                int character;
                while ((character = process.StandardOutput.Read()) >= 0)
                {
                    if (character is not ('\b' or '\r' or '\n'))
                    {
                        token.Append((char)character);
                        continue;
                    }
                    if (cancel?.Invoke() == true)
                    {
                        process.Kill(true);
                        return false;
                    }
                    var match = PercentRegex().Match(token.ToString());
                    if (match.Success)
                        progress?.Invoke(int.Parse(match.Groups[1].Value) / 100d);
                    token.Clear();
                }
                process.WaitForExit();
                return process.ExitCode == 0;
            }
            catch (Exception e)
            {
                Logging.Instance?.PublishIgnoredException(e);
                return false;
            }
        }

        [GeneratedRegex(@"^\s*(\d+)%")]
        private static partial Regex PercentRegex();
    }
}
