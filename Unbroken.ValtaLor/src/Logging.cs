/*
 * A single shared logger: each Publish method tags its message with a level and writes it as one
 * timestamped line.
 */
using System;

namespace Unbroken.ValtaLor
{
    /// <summary>
    /// The program's one log. Every entry goes to the console's error stream.
    /// </summary>
    public class Logging
    {
        public static Logging Instance { get; } = new Logging();

        /// <summary>
        /// The constructor is private, so Instance is the only Logging object there is.
        /// </summary>
        private Logging()
        {
        }

        public void PublishInfo(string message) => Write("INFO", message);

        public void PublishWarning(string message) => Write("WARNING", message);

        public void PublishError(string message) => Write("ERROR", message);

        /// <summary>
        /// A null exception gives a null message, which the interpolation prints as nothing after
        /// the colon.
        /// </summary>
        public void PublishIgnoredException(Exception exception) => Write("IGNORED", exception?.ToString());

        private static void Write(string level, string message)
        {
            // The timestamp is local time to the second, followed by the level and the message.
            Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level}: {message}");
        }
    }
}
