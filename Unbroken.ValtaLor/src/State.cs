/*
 * Process-wide static settings; Theme reads Staff to choose version filters, and reads Id and
 * Version to build catalog requests.
 */
using System;

namespace Unbroken.ValtaLor
{
    public static class State
    {
        public static bool MainWindowActive { get; set; }
        public static bool StartupVideo { get; set; }

        public static Logging Logging { get; set; }

        public static bool Staff { get; set; }
        public static Guid Id { get; set; }

        public static bool Xamarin { get; set; }
        public static string Version { get; set; }
    }
}
