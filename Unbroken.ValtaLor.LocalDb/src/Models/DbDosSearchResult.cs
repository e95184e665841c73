/*
 * Extends a search result with either the index of the matching title or the path it matched from.
 */
using Unbroken.ValtaLor.LocalDb.DbModels;

namespace Unbroken.ValtaLor.LocalDb.Models;

public class DbDosSearchResult : DbSearchResult
{
    internal DbDosSearchResult(DbGame game, int matchingTitleIndex)
        : base(game)
    {
        MatchingTitleIndex = matchingTitleIndex;
    }

    internal DbDosSearchResult(DbGame game, string filePath)
        : base(game)
    {
        FilePath = filePath;
    }

    public int MatchingTitleIndex { get; set; }
    /// <summary>
    /// Left null when the title-index constructor is used.
    /// </summary>
    public string FilePath { get; set; }
}
