/*
 * Describes a platform by name and media types; CleanName swaps underscores for spaces.
 */
using System;

namespace Unbroken.ValtaLor.Search.EmuMovies
{
    public class Platform
    {
        public string CleanName => Name?.Replace("_", " ");
        public string Name { get; set; }
        public string[] MediaTypes { get; set; }

    }
}
