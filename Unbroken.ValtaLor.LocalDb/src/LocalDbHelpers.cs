/*
 * Holds two settable delegates that stay null until other code assigns them.
 */
using System;

namespace Unbroken.ValtaLor.LocalDb
{
    public static class LocalDbHelpers
    {
        public static Func<string, string>? GetTitleForComparingFunc { get; set; }
        public static Func<string, bool, string>? GetTitleFromPathFunc { get; set; }
    }
}
