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

#if RAW_SQL_SEARCH
    public static async Task<List<DbSearchResult>> SearchAsync(string query, string? applicationPath, string? platform = null, List<DbSearchResult>? resultsToCombine = null, bool includeOtherPlatforms = false, bool disregardSteam = false, bool includeAlternateNames = false, CancellationToken? cancelToken = null)
    {
        resultsToCombine ??= new();
        // A missing platform forces the all-platform search, since there is nothing narrower to
        // try first.
        includeOtherPlatforms = includeOtherPlatforms || platform == null;

        var retVal = new Dictionary<int, DbSearchResult>();
        // Pre-supplied results win: TryAdd keeps the first entry per DatabaseID, and their keys
        // are passed on as ids to skip in later searches.
        foreach (var result in resultsToCombine)
        {
            if (result.Game != null)
            {
                retVal.TryAdd(result.Game.DatabaseID, result);
            }
        }

        if (platform != null)
        {
            // The null-forgiving invoke throws if no mapping function was assigned whenever a
            // platform is passed; the partial-match search guards this with ?. instead.
            platform = GetPlatformScrapeValueFunc!.Invoke(platform);
            platform = await GetValidPlatformNameAsync(platform, cancelToken);

            if (!string.IsNullOrWhiteSpace(platform))
            {
                var dbResults = await Search(platform, query, applicationPath, retVal.Keys.ToHashSet(), disregardSteam, false, includeAlternateNames, cancelToken);

                // An empty platform result falls through to the all-platform search only when
                // other platforms are allowed; otherwise the combined results are returned as they
                // stand.
                if (dbResults.Count > 0 || !includeOtherPlatforms)
                {
                    foreach (var result in dbResults)
                    {
                        if (result.Game != null)
                        {
                            retVal.TryAdd(result.Game.DatabaseID, result);
                        }
                    }
                    return retVal.Values.ToList();
                }
            }
        }

        if (!includeOtherPlatforms)
        {
            return retVal.Values.ToList();
        }

        var allDbResults = await SearchAllPlatforms(query ?? string.Empty, applicationPath, retVal.Keys.ToHashSet(), disregardSteam, false, includeAlternateNames, cancelToken);

        foreach (var result in allDbResults)
        {
            if (result.Game != null)
            {
                retVal.TryAdd(result.Game.DatabaseID, result);
            }
        }

        return retVal.Values.ToList();
    }

    public static async Task<DbSearchResults> SearchGroupedAsync(string query, string? applicationPath, string? platform = null, bool includeOtherPlatforms = false, bool disregardSteam = false, CancellationToken? cancelToken = null)
    {
        var dbResults = await SearchAsync(query, applicationPath, platform, null, includeOtherPlatforms, disregardSteam, false, cancelToken);

        // Missing games map to -1 so the set is never fed a null; -1 never matches a real id.
        var gameExactMatchIds = new HashSet<int>(
            dbResults
                .Where(r => r.MatchType == DbSearchResult.EMatchType.ExactMatch)
                .Select(r => r.Game?.DatabaseID ?? -1)
        );

        var alternateExactMatchIds = new HashSet<int>(
            dbResults
                .Where(r => r.MatchType == DbSearchResult.EMatchType.ExactMatchAlt)
                .Select(r => r.AlternateNameResults?.TryGetValue(platform ?? string.Empty, out var altResult) == true ? altResult.DatabaseID : -1)
        );

        var gameResults = await SearchPartialMatchesAsync(query, applicationPath, platform, disregardSteam, includeOtherPlatforms, gameExactMatchIds, cancelToken: cancelToken);

        var partialMatchIds = new HashSet<int>(
            dbResults
                .Where(r => r.MatchType == DbSearchResult.EMatchType.PartialMatch && r.Game != null)
                .Select(r => r.Game!.DatabaseID)
        );
        var alternatePartialMatchIds = new HashSet<int>(
            dbResults
                .Where(r => r.MatchType == DbSearchResult.EMatchType.PartialMatchAlt)
                .Select(r => r.AlternateNameResults?.TryGetValue(platform ?? string.Empty, out var altResult) == true ? altResult.DatabaseID : -1)
        );

        // Partial matches that duplicate an exact game or an exact alternate-name hit are dropped
        // so each game shows in one group only.
        var partialResults = gameResults
            .Where(r => r.Game == null || !gameExactMatchIds.Contains(r.Game.DatabaseID))
            .Where(r => !(r.AlternateNameResults?.TryGetValue(platform ?? string.Empty, out var altResult) == true && alternateExactMatchIds.Contains(altResult.DatabaseID)))
            .OrderBy(r => r.Rank)
            .ToList();

        var exactResults = dbResults
            .Where(r => r.MatchType == DbSearchResult.EMatchType.ExactMatch)
            .OrderBy(r => r.Rank)
            .ToList();

        var exactAltResults = dbResults
            .Where(r => r.MatchType == DbSearchResult.EMatchType.ExactMatchAlt)
            .OrderBy(r => r.Rank)
            .ToList();

        var possibleResult = new DbSearchResults(
            exactResults
                .Concat(exactAltResults)
                .Distinct(new DbSearchResultComparer())
                .ToList()
        , partialResults);

        var searchAllExactResults = await SearchExactMatchesAsync(query, applicationPath, platform, includeOtherPlatforms, disregardSteam, cancelToken: cancelToken);


        // Ids already shown as exact matches, from either search, are excluded from the extra
        // partial search.
        var idsToNotIncludeInPartial = new HashSet<int>(searchAllExactResults.Matches.Select(r => r.Game?.DatabaseID ?? -1));
        idsToNotIncludeInPartial.UnionWith(possibleResult.Matches.Where(r => r.Game != null).Select(r => r.Game!.DatabaseID));
        // The second partial pass runs only when other platforms are allowed; otherwise it
        // contributes nothing.
        var searchAllGameResults = includeOtherPlatforms ? await SearchPartialMatchesAsync(query, applicationPath, platform, disregardSteam, includeOtherPlatforms, idsToNotIncludeInPartial, cancelToken: cancelToken) : new List<DbSearchResult>();

        // Highest region level among platform exact matches, 0 when there are none.
        var resultMaxLevel = exactResults
            .Select(r => r.ValidRegion?.LevelApplicable ?? 0)
            .DefaultIfEmpty(0)
            .Max();

        // Only the first all-platform match's level is compared, so this relies on that list being
        // ordered best region first; an empty list yields 0 and never triggers the swap.
        if (resultMaxLevel < (searchAllExactResults.Matches.FirstOrDefault()?.ValidRegion?.LevelApplicable ?? 0))
        {
            // Rebuild the exact list from the all-platform search only when that search reached a
            // higher region level than any platform result, dropping entries flagged as not
            // runnable on this machine. Alternate-name exact matches are kept and re-merged.
            exactResults = [.. searchAllExactResults.Matches.Where(x=>x.ValidRegion?.NotRunOnCurrentMachine != true)];
            possibleResult = possibleResult with { ExactMatches = exactResults.Concat(exactAltResults).Distinct(new DbSearchResultComparer()).ToList() };
        }

        var extraPartialResults = searchAllGameResults
            .Where(r => r.Game == null || !idsToNotIncludeInPartial.Contains(r.Game.DatabaseID))
            .Where(r => !(r.AlternateNameResults?.TryGetValue(platform ?? string.Empty, out var altResult) == true && alternateExactMatchIds.Contains(altResult.DatabaseID)))
            .OrderBy(r => r.Rank)
            .ToList();

        var resultParam = possibleResult with
        {
            PartialMatches = partialResults.Union(extraPartialResults.Where(r => (r.MatchType == DbSearchResult.EMatchType.PartialMatch && r.Game != null && !partialMatchIds.Contains(r.Game.DatabaseID)) || (r.MatchType == DbSearchResult.EMatchType.PartialMatchAlt && r.AlternateNameResults?.TryGetValue(platform ?? string.Empty, out var altResult) == true && !alternatePartialMatchIds.Contains(altResult.DatabaseID)))).ToList(),
        };

        return resultParam;
    }

    public static async Task<DbExactSearchResults> SearchExactMatchesAsync(string query, string? applicationPath, string? platform = null, bool includeOtherPlatforms = false, bool disregardSteam = false, CancellationToken? cancelToken = null)
    {
        var dbResults = await SearchAsync(query, applicationPath, platform, null, includeOtherPlatforms, disregardSteam, true, cancelToken);

        IReadOnlyList<DbSearchResult> exactResults = dbResults
            .Where(r => r.MatchType == DbSearchResult.EMatchType.ExactMatch)
            .OrderBy(r => r.Rank)
            .ToList();

        return new DbExactSearchResults(exactResults, includeOtherPlatforms);
    }

    public static async Task<List<DbSearchResult>> SearchPartialMatchesAsync(string query, string? applicationPath, string? platform = null, bool disregardSteam = false, bool searchAllPlatforms = false, IEnumerable<int>? idsToIgnore = null, int resultLimit = 25, int candidateLimit = 200, CancellationToken? cancelToken = null)
    {
        // Blank queries return nothing, so the candidate builders never see an empty pattern.
        if (string.IsNullOrWhiteSpace(query))
        {
            return new List<DbSearchResult>();
        }

        if (!searchAllPlatforms)
        {
            platform = GetPlatformScrapeValueFunc?.Invoke(platform ?? string.Empty) ?? platform;
            platform = await GetValidPlatformNameAsync(platform, cancelToken);

            // A platform that cannot be resolved yields no results instead of widening to all
            // platforms.
            if (string.IsNullOrWhiteSpace(platform))
            {
                return new List<DbSearchResult>();
            }
        }

        var queryTroubleForms = GetTitleTroubleForms(query);
        // The read-only context is disposed in finally so it is released on cancellation or
        // exceptions as well.
        var db = LocalDbContextFactory.CreateReadOnlyContext();

        try
        {
            var candidates = await BuildSearchCandidates(db, query, platform, idsToIgnore, cancelToken, searchAllPlatforms);
            var alternateCandidates = await BuildAlternateNameCandidates(db, query, platform, idsToIgnore, cancelToken, searchAllPlatforms);

            // A candidate survives if any trouble form of the query occurs in its compare value,
            // case-insensitively; the cap applies after filtering, before region lookups.
            var filteredCandidates = candidates
                .Where(candidate => queryTroubleForms.Any(compareForm => candidate.CompareValue.Contains(compareForm, StringComparison.OrdinalIgnoreCase)))
                .Take(candidateLimit)
                .ToList();

            var filteredAlternateCandidates = alternateCandidates
                .Where(candidate => queryTroubleForms.Any(compareForm => candidate.CompareValue.Contains(compareForm, StringComparison.OrdinalIgnoreCase)))
                .Take(candidateLimit)
                .ToList();

            // GetValidRegionAsync is blocked on synchronously per candidate, up to candidateLimit
            // times; region levels are needed before scoring and sorting.
            var candidateDbGameLevel = filteredCandidates
                .Select(c => new
                {
                    Game = c.Game,
                    ApplicableLevel = (Game: c.Game, RegionLevel: GetValidRegionAsync(c.Game, null, platform, applicationPath, disregardSteam).GetAwaiter().GetResult())
                })
                .ToList();

            var candidateAlternateDbGameLevel = filteredAlternateCandidates
                .Select(c => new
                {
                    Game = db.Games.FirstOrDefault(g => g.DatabaseID == c.DatabaseID),
                    ApplicableLevel = (Game: db.Games.FirstOrDefault(g => g.DatabaseID == c.DatabaseID), RegionLevel: GetValidRegionAsync(db.Games.FirstOrDefault(g => g.DatabaseID == c.DatabaseID), c.AlternateName, platform, applicationPath, disregardSteam).GetAwaiter().GetResult())
                })
                .ToList();

            var scored = candidateDbGameLevel
                .Select(x => new DbSearchResult(x.Game!, platform, applicationPath, disregardSteam)
                {
                    MatchType = DbSearchResult.EMatchType.PartialMatch,
                    Rank = DetermineScore(x.Game!, query),
                    ValidRegion = x.ApplicableLevel.RegionLevel
                })
                .Concat(
                    candidateAlternateDbGameLevel
                        .Select(x => new DbSearchResult(x.Game!, platform, applicationPath, disregardSteam)
                        {
                            MatchType = DbSearchResult.EMatchType.PartialMatchAlt,
                            Rank = DetermineScoreAlternateName(x.Game!, query),
                            AlternateNameResults = new Dictionary<string, DbGame>(StringComparer.OrdinalIgnoreCase)
                            {
                                [platform ?? string.Empty] = x.Game!
                            },
                            ValidRegion = x.ApplicableLevel.RegionLevel
                        }
                    )
                )
                .GroupBy(r => r.Game?.DatabaseID ?? -1)
                .Select(g => g.OrderBy(r => r.Rank).First())
                .OrderByDescending(r => r.ValidRegion?.LevelApplicable ?? 0)
                .ThenBy(r => r.Rank)
                .ThenBy(r => r.Game?.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var results = scored;

            return results.Take(resultLimit).ToList();
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Looks a game up by store app id, falling back to a title search on the Windows platform that
    /// ignores the store id.
    /// </summary>
    public static async Task<List<DbSearchResult>> SearchBySteamAppIdAsync(int steamAppId, string? title, bool includeAlternateNames = false, CancellationToken? cancelToken = null)
    {
        var results = new List<DbSearchResult>();
        var db = LocalDbContextFactory.CreateReadOnlyContext();

        try
        {
            var dbResults = await db.Games
                .Where(g => g.SteamAppId == steamAppId)
                .Select(g => new DbSearchResult(g))
                .ToListAsync(cancelToken ?? CancellationToken.None);

            if (dbResults.Count > 0)
            {
                return includeAlternateNames
                    ? await LoadAlternateNamesAsync(dbResults, cancelToken ?? CancellationToken.None)
                    : dbResults;
            }

            // title is assumed non-null when no id matches; disregardSteam is true here so the
            // store result is not preferred again.
            return await SearchAsync(title!, null, "Windows", null, false, true, includeAlternateNames, cancelToken);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    public static async Task<IReadOnlyList<DbSearchResult>> SearchBySteamAppIdExactMatchesAsync(int steamAppId, CancellationToken? cancelToken = null)
    {
        var db = LocalDbContextFactory.CreateReadOnlyContext();

        try
        {
            var dbResults = await db.Games
                .AsNoTracking()
                .Where(g => g.SteamAppId == steamAppId)
                .Select(g => new DbSearchResult(g))
                .ToListAsync(cancelToken ?? CancellationToken.None);

            // Unlike the method above, no title fallback: an unknown id gives an empty list.
            if (dbResults.Count == 0)
            {
                return Array.Empty<DbSearchResult>();
            }

            return await LoadAlternateNamesAsync(dbResults, cancelToken ?? CancellationToken.None);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

#endif
    public record PlatformNameAltNamePair(string PlatformName, string AlternateName);

    internal sealed record SearchCandidate(DbGame Game, string MatchValue, string CompareValue);
#if RAW_SQL_SEARCH

    private sealed record AlternateNameCandidate(int DatabaseID, string AlternateName, String CompareValue);

    public sealed record DbSearchResults(IReadOnlyList<DbSearchResult> ExactMatches, IReadOnlyList<DbSearchResult> PartialMatches);
    
    public sealed record DbExactSearchResults(IReadOnlyList<DbSearchResult> Matches, bool SearchAllPlatforms);
#endif
}
