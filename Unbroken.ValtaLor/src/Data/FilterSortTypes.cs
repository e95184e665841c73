using System.Collections.Specialized;
using Unbroken.ValtaLor.Properties;

namespace Unbroken.ValtaLor.Data
{
    /// <summary>
    /// Statics class defining descriptive keys to be returned by the Filter Sort Order Application
    /// Path chosen in Settings
    /// </summary>
    public static class FilterSortTypes
    {
        /// <summary>
        /// Sort Filter key = "Manufacturer / Release Date"
        /// </summary>
        public const string ManufacturerReleaseDate = "Manufacturer / Release Date";

        /// <summary>
        /// Sort Filter key = "Manufacturer"
        /// </summary>
        public const string Manufacturer = "Manufacturer";

        /// <summary>
        /// Sort Filter key = "Release Date"
        /// </summary>
        public const string ReleaseDate = "Release Date";

        /// <summary>
        /// Sort Filter key = "Title"
        /// </summary>
        public const string Title = "Title";

        /// <summary>
        /// Sort Filter key = "SortTitle"
        /// </summary>
        public const string SortTitle = "SortTitle";

        /// <summary>
        /// Built on first use and reused afterwards, so the translated labels are those the
        /// resources returned at that moment.
        /// </summary>
        private static OrderedDictionary? dictionary;

        /// <summary>
        /// Gets the <see cref="OrderedDictionary" /> of all supported filter keys in the order the
        /// keys should be presented to the user interface.
        /// </summary>
        /// <returns><see cref="OrderedDictionary" /></returns>
        public static OrderedDictionary GetDictionary()
        {
            InitializeDictionary();

            // Callers get the shared instance, so any change they make affects every later lookup.
            return dictionary!;
        }

        /// <summary>
        /// GEts the filter sort key (e.g. "Title") from a translated name (e.g. "Czy≈ºnik")
        /// </summary>
        public static string GetKeyFromTranslatedName(string value)
        {
            foreach (string key in GetDictionary().Keys)
            {
                // Checked in insertion order; if two labels are equal, the earlier key wins.
                if (GetTranslatedName(key) == value)
                {
                    return key;
                }
            }

            // A name with no matching label, such as a key passed in directly, comes back
            // unchanged.
            return value;
        }

        /// <summary>
        /// Gets the translated name from a filter sort key (e.g. "Title")
        /// </summary>
        public static string GetTranslatedName(string value)
        {
            InitializeDictionary();

            if (!dictionary!.Contains(value))
            {
                return value;
            }

            return dictionary[value]!.ToString()!;
        }

        private static void InitializeDictionary()
        {
            if (dictionary != null)
            {
                return;
            }

            // Insertion order sets the order shown to the user. ManufacturerReleaseDate maps to
            // its own key, so its label stays untranslated.
            dictionary = new OrderedDictionary
            {
                { ManufacturerReleaseDate, ManufacturerReleaseDate },
                { Manufacturer, Strings.FieldManufacturer },
                { ReleaseDate, Strings.FieldReleaseDate },
                { Title, Strings.FieldTitle },
                { SortTitle, Strings.FieldSortTitle }
            };
        }
    }
}
