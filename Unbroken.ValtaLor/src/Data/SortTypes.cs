/*
 * Maps the fixed sort-type keys to localized display names in an ordered dictionary that is built
 * on first use and then kept. GetTranslatedName looks up a key to get its display name, and
 * GetKeyFromTranslatedName scans the entries to turn a display name back into a key. Input that
 * matches nothing is returned unchanged in both directions.
 */
using System.Collections.Specialized;
using Unbroken.ValtaLor.Properties;

namespace Unbroken.ValtaLor.Data;

public static class SortTypes
{
    /// <summary>
    /// Stays null until InitializeDictionary first runs, and every public method calls that first.
    /// The display names are captured once, at build time, and are not read again.
    /// </summary>
    private static OrderedDictionary dictionary = null!;

    public const string Default = "Default";
    public const string Manual = "Manual";
    public const string DateAdded = "DateAdded";
    public const string DateModified = "DateModified";
    public const string Developer = "Developer";
    public const string Favorite = "Favorite";
    public const string GameCompleted = "GameCompleted";
    public const string Genre = "Genre";
    public const string Installed = "Installed";
    public const string LastPlayed = "LastPlayed";
    public const string ValtaLorId = "ValtaLorId";
    public const string MameHighScore = "MameHighScore";
    public const string MaxPlayers = "MaxPlayers";
    public const string Platform = "Platform";
    public const string PlayCount = "PlayCount";
    public const string PlayMode = "PlayMode";
    public const string PlayTime = "PlayTime";
    public const string Portable = "Portable";
    public const string Publisher = "Publisher";
    public const string Rating = "Rating";
    public const string Region = "Region";
    public const string ReleaseDate = "ReleaseDate";
    public const string ReleaseDateYear = "ReleaseDateYear";
    public const string ReleaseType = "ReleaseType";
    public const string Series = "Series";
    public const string Source = "Source";
    public const string StarRating = "StarRating";
    public const string Status = "Status";
    public const string Title = "Title";
    public const string Version = "Version";

    /// <summary>
    /// Returns the shared instance itself, so a caller that adds or removes entries changes what
    /// every later lookup sees.
    /// </summary>
    public static OrderedDictionary GetDictionary()
    {
        InitializeDictionary();
        return dictionary;
    }

    /// <summary>
    /// Compares each key's translated name to value with case-sensitive equality, in insertion
    /// order, and the first match wins. If nothing matches, value comes back unchanged. For
    /// example, passing the raw key "Genre" returns "Genre" even when its display name differs.
    /// </summary>
    public static string GetKeyFromTranslatedName(string value)
    {
        foreach (string key in GetDictionary().Keys)
        {
            if (GetTranslatedName(key) == value)
            {
                return key;
            }
        }

        return value;
    }

    public static string GetTranslatedName(string value)
    {
        InitializeDictionary();

        // Lookup uses default string equality, so a key that differs only in casing, such as
        // "genre", is not found and is returned as given.
        if (!dictionary.Contains(value))
        {
            return value;
        }

        // The stored entry is the text taken from Strings when the dictionary was built, and
        // ToString returns that text.
        return dictionary[value]!.ToString()!;
    }

    private static void InitializeDictionary()
    {
        // This check runs on every lookup. After the first build, it is the only work done here.
        if (dictionary != null)
        {
            return;
        }

        // The insertion order below sets the order in which GetDictionary enumerates entries:
        // Default and Manual come first, then the field names.
        dictionary = new OrderedDictionary
        {
            { Default, Strings.ValueDefault },
            { Manual, Strings.ValueManual },
            { DateAdded, Strings.FieldDateAdded },
            { DateModified, Strings.FieldDateModified },
            { Developer, Strings.FieldDeveloper },
            { Favorite, Strings.FieldFavorite },
            { GameCompleted, Strings.FieldGameCompleted },
            { Genre, Strings.FieldGenre },
            { Installed, Strings.FieldInstalled },
            { LastPlayed, Strings.FieldLastPlayed },
            { ValtaLorId, Strings.FieldValtaLorId },
            { MameHighScore, Strings.FieldMameHighScoreSupported },
            { MaxPlayers, Strings.FieldMaxPlayers },
            { Platform, Strings.FieldPlatform },
            { PlayCount, Strings.FieldPlayCount },
            { PlayMode, Strings.FieldPlayMode },
            { PlayTime, Strings.FieldPlayTime },
            { Portable, Strings.FieldPortable },
            { Publisher, Strings.FieldPublisher },
            { Rating, Strings.FieldRating },
            { Region, Strings.FieldRegion },
            { ReleaseDate, Strings.FieldReleaseDate },
            { ReleaseDateYear, Strings.FieldReleaseDateYear },
            { ReleaseType, Strings.FieldReleaseType },
            { Series, Strings.FieldSeries },
            { Source, Strings.FieldSource },
            { StarRating, Strings.FieldStarRating },
            { Status, Strings.FieldStatus },
            { Title, Strings.FieldTitle },
            { Version, Strings.FieldVersion }
        };
    }
}
