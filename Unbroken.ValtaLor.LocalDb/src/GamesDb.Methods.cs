using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Unbroken.ValtaLor.LocalDb.DbModels;
using Unbroken.ValtaLor.LocalDb.Models;

namespace Unbroken.ValtaLor.LocalDb;

public static partial class GamesDb
{
    #region Methods

    #region Searching

    /// <summary>
    /// Searches the database for games whose name or alternate name matches the query exactly.
    /// </summary>
    /// <param name="platform">Optional platform to narrow the search to.</param>
    /// <param name="disregardSteam">Whether to ignore Steam-bound games.</param>
    /// <param name="includeOtherPlatforms">Whether to search all games if nothing is found on the optional platform.</param>
    /// <param name="query">The game name to exact-search for.</param>
    /// <param name="applicationPath">The Steam- or ValtaLor-exe path of the game.</param>
    /// <param name="cancelToken">Used to cancel the request.  If not specified, the request cannot be cancelled.</param>
    /// <returns><see cref="DbExactSearchResults"/> of matching games, if any, or none if not found.</returns>
    /// <exception cref="OperationCanceledException">If the operation was cancelled by <paramref name="cancelToken"/>.</exception>
    public static async Task<DbExactSearchResults> SearchExactAsync(string? platform, bool disregardSteam, bool includeOtherPlatforms, 
        string query, string? applicationPath, CancellationToken? cancelToken = null)
    {
        // A null platform has nothing to narrow to, so the all-games search is forced on. A
        // platform that fails to resolve below keeps the caller's flag and can still end in an
        // empty result.
        includeOtherPlatforms = includeOtherPlatforms || platform == null;
        CancellationToken ct = cancelToken ?? CancellationToken.None;
        if (platform != null)
        {
            // The platform is normalised first and then checked against known names. The result
            // may be null or blank, which is treated the same as having no platform.
            platform = GetPlatformScrapeValueFunc(platform);
            platform = await GetValidPlatformNameAsync(platform, cancelToken);
        }

        if (!string.IsNullOrWhiteSpace(platform))
        {
            // This context is disposed in the finally block before the fallback opens its own
            // context, so only one context is open at a time.
            LocalDbContext? db = LocalDbContextFactory.CreateReadOnlyContext();
            try
            {
                IQueryable<DbGame> platformGamesQuery = db.Games.AsNoTracking()
                    .Where(g => g.Platform == platform && (!disregardSteam || g.SteamAppId == null));
                // Alternate names are limited to those whose game is in the platform query, so an
                // alternate name can't pull in a game from another platform.
                List<DbSearchResult> matchedGames = await SearchExactInternal(
                    platformGamesQuery,
                    db.GameAlternateNames.AsNoTracking().Where(a => platformGamesQuery.Any(g => g.DatabaseID == a.DatabaseID)),
                    query, applicationPath, ct);
                // Results on the platform, or no fallback allowed, end the search here. An empty
                // platform result with fallback allowed falls through to the all-games search.
                if (matchedGames.Count > 0 || !includeOtherPlatforms)
                {
                    return new DbExactSearchResults(matchedGames, false);
                }
            }
            finally
            {
                // This also runs when returning early, so the platform context is always released.
                await db.DisposeAsync();
            }
        }
        else if (!includeOtherPlatforms)
        {
            // A platform was given but didn't resolve, and fallback is off, so the result is empty
            // rather than all games.
            return new DbExactSearchResults(Array.Empty<DbSearchResult>(), false);
        }

        // If platform not used, or if no results with that platform, search all the games altogether
        await using LocalDbContext? allGamesDb = LocalDbContextFactory.CreateReadOnlyContext();
        List<DbSearchResult> allMatchedGames = await SearchExactInternal(
            allGamesDb.Games.AsNoTracking().Where(g => !disregardSteam || g.SteamAppId == null),
            allGamesDb.GameAlternateNames.AsNoTracking(),
            query, applicationPath, ct);
        // True tells callers the platform filter was dropped.
        return new DbExactSearchResults(allMatchedGames, true);
    }

    #endregion

    #region Finding games by title & details

    /// <summary>
    /// Cautiously searches the database for candidate games that could match the given game.
    /// </summary>
    /// <param name="platform">Optional platform that the game is on.</param>
    /// <param name="disregardSteam">Whether to ignore games added by SteamLauncher.</param>
    /// <param name="queryText">The game's name to search for.</param>
    /// <param name="includeOtherPlatforms">Whether to, if no results are found with the platform, search the entire database.</param>
    /// <param name="applicationPath">The Steam- or ValtaLor-exe path of the game.</param>
    /// <param name="cancelToken">Used to cancel the request.  If not specified, the request cannot be cancelled.</param>
    /// <returns>List of <see cref="DbSearchResults"/>.  Some platform games, some contain similar words, some are all there are.</returns>
    /// <exception cref="OperationCanceledException">If the operation was cancelled by <paramref name="cancelToken"/>.</exception>
    /// <remarks>
    /// Tries to match on the following criteria:
    /// 
    /// 1. Exact match of game name or alternate names (each query word must be in each game name, but a game name can have words like "edition" or "deluxe").
    /// 2. Platform match and disregardSteam conditions are filtered out if that results in no search results.
    /// 3. Matches game names with some normalization to words, that is, "the legend of zelda breath of the wild" == "Legend of Zelda: Breath of the Wild"
    /// </remarks>
    public static async Task<DbSearchResults> CautiousSearchForSimilarGameWithOptionalPlatformAsync(
        string? platform, bool disregardSteam, string queryText, bool includeOtherPlatforms, 
        string? applicationPath, CancellationToken? cancelToken = null)
    {
        using LocalDbContext? db = LocalDbContextFactory.CreateReadOnlyContext();
        CancellationToken ct = cancelToken ?? CancellationToken.None;

        // Same rule as the exact search: with no platform, the all-games pass must be allowed.
        includeOtherPlatforms = includeOtherPlatforms || platform == null;

        if (platform != null)
        {
            platform = GetPlatformScrapeValueFunc(platform);
            platform = await GetValidPlatformNameAsync(platform, cancelToken);
        }

        // The query is lowercased and every match of the removal pattern becomes a space, so
        // removed characters split words apart rather than joining them.
        string text = Regex.Replace(queryText.ToLowerInvariant(), RemoveFromQueriesFindSimilarDbGamesEtc, " ");
        // Empty entries from repeated spaces are dropped, then any word in RemoveTheseWords is
        // removed.
        string[] queryWords = text
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Except(RemoveTheseWords)
            .ToArray();
        // The words are rejoined single-spaced for the exact CompareName check. If every word was
        // removed this is empty, and SearchCautiousPass then returns no candidates.
        string queryCompareValue = string.Join(' ', queryWords);

        List<SearchCandidate> matchedGames;

        if (!string.IsNullOrWhiteSpace(platform))
        {
            // Pass 0: Search only games on platform
            matchedGames = await SearchCautiousPass(db.Games.Where(g => g.Platform == platform && (!disregardSteam || g.SteamAppId == null)),
                queryCompareValue, queryWords, applicationPath, null, ct);
            DbSearchResults results0 = new DbSearchResults(matchedGames, false);
            // When no broadening is called for, the platform-only results are final, even if
            // empty.
            if (!ShouldRunCautiousBroadenPass(results0, text, queryCompareValue, queryWords.Length))
            {
                return results0;
            }

            // Fallback disabled keeps the platform-only result without a broad pass.
            if (!includeOtherPlatforms)
            {
                return results0;
            }

            // Pass 01: No strong platform match; search with broad rules within the local platform already selected, even if disregardSteam would exclude them
            matchedGames = await SearchCautiousPass(db.Games.Where(g => g.Platform == platform),
                queryCompareValue, queryWords, applicationPath, CandidateLimit, ct);

            // Mapping is done here with all rules, not just strong comparisons, so the broad pass
            // can be ranked against pass 0.
            IReadOnlyList<DbSearchResult> broadMappedResults = MapSearchResultsWithRules(queryCompareValue, queryWords, matchedGames,
                strongCompareOnly: false, applicationPath);
            DbSearchResults broadPass = new(broadMappedResults, false);

            // The broad pass is dropped if it is judged clearly worse than what pass 0 already
            // had.
            if (results0.HasGamesResults && DbSearchResults.SuggestedResultsAreClearlyWorse(results0, broadPass))
            {
                return results0;
            }

            // The broad candidates come first, and pass-0 candidates are appended only when not
            // already present.
            List<SearchCandidate> merged = AppendCautiousCandidatesWithoutDuplicates(matchedGames, results0.CandidateGames);
            IReadOnlyList<DbSearchResult> mappedMerged = MapSearchResultsWithRules(queryCompareValue, queryWords, merged,
                strongCompareOnly: false, applicationPath);
            if (mappedMerged.Count > 0)
            {
                return new DbSearchResults(mappedMerged, false);
            }
        }

        // The platform didn't resolve and fallback is off.
        if (!includeOtherPlatforms)
        {
            return DbSearchResults.Empty;
        }

        // Pass 1: If no fuzzy results and platform.HasValue, search this time without a platform
        matchedGames = await SearchCautiousPass(db.Games.Where(g => !disregardSteam || g.SteamAppId == null),
            queryCompareValue, queryWords, applicationPath, null, ct);
        return new DbSearchResults(matchedGames, true);
    }

    /// <summary>
    /// Finds some matching games with options for their platform and Steam usage.  Always returns a result, but whether it's useful is a judgement call.
    /// </summary>
    /// <param name="platform">The platform to search on, null for all games.</param>
    /// <param name="disregardSteam">Whether to not return games that are added by SteamLauncher.</param>
    /// <param name="queryText">The game's name to search for.</param>
    /// <param name="includeOtherPlatforms">If no games are found on the matched platform, whether to search the entire database.</param>
    /// <param name="applicationPath">The Steam- or ValtaLor-exe path of the game.</param>
    /// <param name="cancelToken">Used to cancel the request.  If not specified, the request cannot be cancelled.</param>
    /// <returns>List of <see cref="DbSearchResults"/>.  Some platform games, some contain similar words, some are all there are.</returns>
    /// <exception cref="OperationCanceledException">If the operation was cancelled by <paramref name="cancelToken"/>.</exception>
    /// <remarks>
    /// Tries to match on the following criteria:
    ///
    /// 1. Exact match of game name or alternate names.
    /// 2. Platform match and disregardSteam conditions are filtered out if that results in no search results.
    /// 3. Matches game names with some normalization to words, that is, "the legend of zelda breath of the wild" == "Legend of Zelda: Breath of the Wild"
    /// 4. Falls back to matching the search against each game name with its alternate names.
    ///
    /// Punctuation from the input string and all game names are ignored, so that apostrophes or colons are not part of
    /// the matching criteria.
    /// </remarks>
    public static async Task<DbSearchResults> FuzzySearchForGameWithOptionalPlatformAsync(
        string? platform, bool disregardSteam, string queryText, bool includeOtherPlatforms, 
        string? applicationPath, CancellationToken? cancelToken = null)
    {
        using LocalDbContext? db = LocalDbContextFactory.CreateReadOnlyContext();
        CancellationToken ct = cancelToken ?? CancellationToken.None;

        includeOtherPlatforms = includeOtherPlatforms || platform == null;

        // Dashes are stripped and the text lowercased before it is split into words for the rule
        // mapping.
        queryText = StripDashesFromSingleFunc(queryText).ToLowerInvariant();
        if (platform != null)
        {
            platform = GetPlatformScrapeValueFunc(platform);
            platform = await GetValidPlatformNameAsync(platform, cancelToken);
        }

        if (!string.IsNullOrWhiteSpace(platform))
        {
            // Every game on the platform is loaded and the matching rules run in memory, so cost
            // grows with the platform's size.
            List<DbGame> results = await db.Games.Where(g => g.Platform == platform &&
                (!disregardSteam || g.SteamAppId == null))
                .ToListAsync(cancellationToken: ct);
            DbSearchResults dbResults = MapSearchResultsWithRules(queryText, queryText.Split(' '), results, applicationPath);
            if (dbResults.Count > 0 || !includeOtherPlatforms)
            {
                return dbResults;
            }
        }
        else if (!includeOtherPlatforms)
        {
            return DbSearchResults.Empty;
        }

        // The ordering ends on DatabaseID so that games with equal names still come back in a
        // fixed order.
        List<DbGame> allGames = await db.Games
            .Where(g => !disregardSteam || g.SteamAppId == null)
            .OrderBy(g => g.CompareName).ThenBy(g=>g.Name).ThenBy(g=>g.DatabaseID).AsNoTracking()
            .ToListAsync(cancellationToken: ct);
        return MapSearchResultsWithRules(queryText, queryText.Split(' '), allGames, applicationPath, usedAllGamesSearch: true);
    }

    #endregion

    #region Misc

    /// <summary>
    /// Computes a rating value that relates how similarly two game titles match.
    /// </summary>
    /// <param name="query">The first string to compare.</param>
    /// <param name="gameName">The second string to compare.</param>
    /// <returns>0.0 for 0% match, up to 1.0 for 100% match.  Values over 0.8 indicate a very good match.</returns>
    /// <remarks>Only the first 100 characters are used from each string for comparison.</remarks>
    public static double GetStringSimilarity(string query, string gameName)
    {
        // Both strings are upper-cased so that letter-pair comparison ignores case.
        char[][] pairs1 = WordLetterPairs(query.ToUpperInvariant());
        char[][] pairs2 = WordLetterPairs(gameName.ToUpperInvariant());

        int intersection = 0;
        // This follows the Dice form 2 × shared / (count1 + count2). For example, 3 and 4 pairs
        // with 2 shared give 4 / 7 ≈ 0.57. If both strings yield no pairs, this is 0, and the
        // division gives NaN.
        int union = pairs1.Length + pairs2.Length;

        foreach (char[] bigram in pairs1)
        {
            for (int j = 0; j < pairs2.Length; j++)
            {
                if (bigram.SequenceEqual(pairs2[j]))
                {
                    // Each shared pair adds 2, which matches the factor of 2 in the Dice form, so
                    // identical pair lists give exactly 1.0.
                    intersection += 2;
                    // The matched pair is overwritten so it can't be matched again. A pair
                    // repeated in the query counts only as often as it appears in the game name.
                    pairs2[j] = new[] { 'X', 'X' };
                    // The search stops at the first match so that one query pair consumes at most
                    // one game-name pair.
                    break;
                }
            }
        }

        return (double)intersection / union;
    }

    #endregion

    #endregion
}
