using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Unbroken.ValtaLor.LocalDb.DbModels;
using Unbroken.ValtaLor.LocalDb.Models;
namespace Unbroken.ValtaLor.LocalDb;

public static partial class GamesDb
{
    /// <summary>
    /// Region names in preference order; earlier entries rank higher.
    /// </summary>
    private static readonly string[] prioritizedRegions = new[]
    {
        "World",
        "North America",
        "United States",
        "Europe",
        "United Kingdom",
        "Canada",
        "Australia",
        "Spain",
        "Italy",
        "Greece",
        "Holland",
        "Oceania",
        "Sweden",
        "Germany",
        "France",
        "The Netherlands",
        "Norway",
        "South America",
        "Finland",
        "Brazil",
        "Japan",
        "Asia",
        "China",
        "Hong Kong",
        "Korea",
        "Russia",
        "Thailand"
    };

    public static Func<string, string>? GetPlatformScrapeValueFunc { get; set; } = null;

    public record PlatformNameAltNamePair(string PlatformName, string AlternateName);

    internal sealed record SearchCandidate(DbGame Game, string MatchValue, string CompareValue);
}
