/*
 * Describes what to search for: a title, a region, an application path and an optional alternate
 * title, built either from raw values or from a game. Equality compares all four fields with null
 * treated as empty, so values filled from different sources can still match.
 */
using Unbroken.ValtaLor.Data;

namespace Unbroken.ValtaLor.Search.EmuMovies
{
    public class EmuMoviesSearchValue
    {
        public EmuMoviesSearchValue(string title, string region, string appPath, string alternateTitle = null)
        {
            Title = title;
            Region = region;
            ApplicationPath = appPath;
            AlternateTitle = alternateTitle;
        }

        /// <summary>
        /// Leaves region, application path and alternate title null.
        /// </summary>
        public EmuMoviesSearchValue(string title) : this(title, null, null)
        {
        }

        /// <summary>
        /// A null game gives null Title, Region and ApplicationPath. The alternate title comes from
        /// the CloneOf of the MAME lookup on the game's application path.
        /// </summary>
        public EmuMoviesSearchValue(GameBase game)
        {
            Title = game?.Title;
            Region = game?.Region;
            ApplicationPath = game?.ApplicationPath;

            AlternateTitle = LocalDb.GetMameFileResult(game?.ApplicationPath, false)?.CloneOf;
            // Blank or whitespace-only CloneOf values become null, so callers see a single "no
            // alternate" state.
            if (string.IsNullOrWhiteSpace(AlternateTitle))
            {
                AlternateTitle = null;
            }
        }

        public string AlternateTitle { get; set; }
        public string ApplicationPath { get; set; }

        public string Region { get; set; }
        public string Title { get; set; }

        public override bool Equals(object obj)
        {
            EmuMoviesSearchValue sv = obj as EmuMoviesSearchValue;

            if (sv == null) return false;

            // Comparisons are ordinal and case-sensitive, and null counts as equal to "". For
            // example, new EmuMoviesSearchValue("X") equals one built as ("X", "", "").
            if (!string.Equals(ApplicationPath ?? string.Empty, sv.ApplicationPath ?? string.Empty)) return false;
            if (!string.Equals(Region ?? string.Empty, sv.Region ?? string.Empty)) return false;
            if (!string.Equals(Title ?? string.Empty, sv.Title ?? string.Empty)) return false;
            if (!string.Equals(AlternateTitle ?? string.Empty, sv.AlternateTitle ?? string.Empty)) return false;

            return true;
        }

        public override string ToString()
        {
            return Title;
        }
    }
}
