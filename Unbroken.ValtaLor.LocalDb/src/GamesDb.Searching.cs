using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Unbroken.ValtaLor.LocalDb.DbModels;
using Unbroken.ValtaLor.LocalDb.Models;

namespace Unbroken.ValtaLor.LocalDb;

public static partial class GamesDb
{
    #region Nested Types

    /// <summary>
    /// Results from <see cref="SearchExactAsync"/>.
    /// </summary>
    [method: MethodImpl(MethodImplOptions.AggressiveInlining)]
    public class DbExactSearchResults(IReadOnlyList<DbSearchResult> searchResults, bool usedAllGamesSearch)
        :IReadOnlyList<DbSearchResult>
    {
        #region Properties

        /// <summary>
        /// Whether the search could not use the optional platform, and had to use all known games.
        /// </summary>
        public bool UsedAllGamesSearch { get; } = usedAllGamesSearch;
        #endregion

        #region Methods
        /// <summary>
        /// Finds any matching results with the input true for <see cref="DbSearchResult.HasMatchingGameDetails" />.
        /// </summary>
        /// <returns>Any results with <see cref="DbSearchResult.HasMatchingGameDetails" /> being true, or none.</returns>
        public List<DbSearchResult> GetResultsMatchingAllGameDetails()
        {
            // An empty list is returned when no result has matching game details.
            return searchResults.Where(r => r.HasMatchingGameDetails).ToList();
        }
        #endregion

        #region IReadOnlyList<DbSearchResult> Implementation
        /// <inheritdoc cref="IReadOnlyList{DbSearchResult}.GetEnumerator"/>
        public IEnumerator<DbSearchResult> GetEnumerator() => searchResults.GetEnumerator();

        /// <inheritdoc cref="IReadOnlyList{DbSearchResult}.GetEnumerator"/>
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <inheritdoc cref="IReadOnlyCollection{DbSearchResult}.Count"/>
        public int Count => searchResults.Count;
        /// <inheritdoc />
        public DbSearchResult this[int index] => searchResults[index];
        #endregion
    }

    /// <summary>
    /// Results from either <see cref="CautiousSearchForSimilarGameWithOptionalPlatformAsync"/> or <see cref="FuzzySearchForGameWithOptionalPlatformAsync"/>.
    /// </summary>
    /// <param name="searchResults">Matching search results.</param>
    /// <param name="usedAllGamesSearch">Whether the optional platform qualifier did not result in a match, and all databases were searched.</param>
    [method: MethodImpl(MethodImplOptions.AggressiveInlining)]
    public partial class DbSearchResults(IReadOnlyList<DbSearchResult> searchResults, bool usedAllGamesSearch) : IReadOnlyList<DbSearchResult>
    {
        #region Properties

        /// <summary>
        /// First step of <see cref="CautiousSearchForSimilarGameWithOptionalPlatformAsync"/>, a list of game candidates to check and then use to build the <see cref="DbSearchResult" /> list after checking.
        /// </summary>
        internal List<SearchCandidate> CandidateGames { get; } = [];
        /// <summary>
        /// Whether the search did not limit results by platform.
        /// </summary>
        public bool UsedAllGamesSearch { get; } = usedAllGamesSearch;
        #endregion

        #region Methods
        /// <summary>
        /// Same filter as the exact results, but only visible inside the assembly.
        /// </summary>
        internal List<DbSearchResult> GetResultsMatchingAllGameDetails()
        {
            return searchResults.Where(r => r.HasMatchingGameDetails).ToList();
        }
        #endregion

        #region IReadOnlyList<DbSearchResult> Members
        /// <inheritdoc cref="IReadOnlyList{DbSearchResult}.GetEnumerator"/>
        public IEnumerator<DbSearchResult> GetEnumerator() => searchResults.GetEnumerator();

        /// <inheritdoc cref="IReadOnlyList{DbSearchResult}.GetEnumerator"/>
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <inheritdoc cref="IReadOnlyCollection{DbSearchResult}.Count"/>
        public int Count => searchResults.Count;

        /// <inheritdoc />
        public DbSearchResult this[int index] => searchResults[index];
        #endregion
    }
    #endregion

    #region Methods
    #region Core Search Helpers

    /// <summary>
    /// Core function for exact-searching methods.  Using the provided DB query variables, performs one or two queries
    /// as needed and returns <see cref="DbSearchResult" /> values that correspond to any matched games.
    /// </summary>
    /// <param name="gamesQuery">The replicatable games query object to perform filtering on and search.  May be disposed.</param>
    /// <param name="altNamesQuery">The replicatable alt names query object to perform filtering on and search from.  May be disposed.</param>
    /// <param name="query">The query text to match exactly.</param>
    /// <param name="applicationPath">The Steam- or ValtaLor-exe path of the game.</param>
    /// <param name="cancellationToken">Optional cancellation token for the method.</param>
    /// <returns>List of games that were found or none.</returns>
    /// <exception cref="OperationCanceledException">If the operation was cancelled by <paramref name="cancellationToken"/>.</exception>
    /// <remarks>
    /// This will first perform a <c>Contains</c> query in SQLite on the game names input, and then, if that doesn't give a result, perform an equality
    /// check <c>==</c>.  Finally, if neither check matches, an alternate name will be found and then an equality check performed on its corresponding game.
    /// 
    /// For the <c>Contains</c> check, the check is always case-insensitive.
    /// For the equality check, no filtering is performed.
    /// </remarks>
    private static async Task<List<DbSearchResult>> SearchExactInternal(IQueryable<DbGame> gamesQuery,
            IQueryable<DbAlternateName> altNamesQuery, string query, string? applicationPath, CancellationToken cancellationToken)
    {
        // Try to directly search Games first, since we mostly expect these to match and it's faster than a join
        bool queryContains = true;

        // First search for a string containing the given query
        List<DbSearchResult> gameMatches = await SearchExactQueryInternal(gamesQuery, query, queryContains, applicationPath, cancellationToken)
            .ConfigureAwait(false);
        // A contains hit returns at once, so the equality and alternate-name steps run only when
        // nothing contains the query.
        if (gameMatches.Count > 0)
        {
            return gameMatches;
        }

        // If no .Contains matches, then search on .Equal
        if (queryContains)
        {
            // Clearing the flag also sends the final alternate-name step through the CompareName
            // equality filter rather than the contains check.
            queryContains = false;
            gameMatches = await SearchExactQueryInternal(gamesQuery, query, queryContains, applicationPath, cancellationToken)
                .ConfigureAwait(false);
            if (gameMatches.Count > 0)
            {
                return gameMatches;
            }
        }

        // Otherwise, join against alternate names.  ValtaLor queries it's DB like this, they support alternate names on other Launchers, too
        IQueryable<DbGame> joined = (from g in gamesQuery
                                     join a in altNamesQuery on g.DatabaseID equals a.DatabaseID
                                     where g.Name == query || a.AlternateName == query
                                     select g);
        // queryContains doesn't matter here; it's still just going to check if the Name == query
        return await FindExactFromSearchInternal(joined, query, queryContains, applicationPath, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the equality query with the correct comparison type and then calls <see cref="FindExactFromSearchInternal"/> on the result.
    /// </summary>
    /// <param name="games">Used in building the list of games for <see cref="DbSearchResult" />.</param>
    /// <param name="query">The query text to match exactly.</param>
    /// <param name="queryContains">Whether the query is a <c>.Contains</c> (if true), or <c>==</c> (if false).</param>
    /// <param name="applicationPath">The Steam- or ValtaLor-exe path of the game.</param>
    /// <param name="cancellationToken">Optional token to cancel the method.</param>
    /// <returns>All game matches, or none.</returns>
    private static Task<List<DbSearchResult>> SearchExactQueryInternal(IQueryable<DbGame> games, string query, bool queryContains,
          string? applicationPath, CancellationToken cancellationToken)
    {
        // Both branches compare the name ignoring case. The flag only decides between substring
        // and whole-name matching.
        if (queryContains)
        {
            games = games.Where(g => g.Name.ToLower().Contains(query.ToLower()));
        }
        else
        {
            games = games.Where(g => g.Name.ToLower() == query.ToLower());
        }

        // Only the predicate differs between the two modes; building results is shared.
        return FindExactFromSearchInternal(games, query, queryContains, applicationPath, cancellationToken);
    }

    /// <summary>
    /// Builds the game list for <see cref="SearchExactAsync"/>.
    /// </summary>
    /// <param name="games">Query containing which games to match and return in <see cref="DbSearchResult" />.</param>
    /// <param name="query">The query text to match exactly.</param>
    /// <param name="queryContains">Whether the query is a <c>.Contains</c> (if true), or <c>==</c> (if false).</param>
    /// <param name="applicationPath">The Steam- or ValtaLor-exe path of the game.</param>
    /// <param name="cancellationToken">Optional token to cancel the method.</param>
    /// <returns>All game matches, or none.</returns>
    private static async Task<List<DbSearchResult>> FindExactFromSearchInternal(IQueryable<DbGame> games, string query, bool queryContains,
          string? applicationPath, CancellationToken cancellationToken)
    {
        // The query runs here and every matched game is loaded into memory.
        var matches = await games.Select(g => new SearchCandidate(g, g.Name, g.CompareName)).ToListAsync(cancellationToken: cancellationToken);
        // Exact matches should typically be some variation of the game's name, so no special logic is needed for queryContains

        if (queryContains)
        {
            // The SQL hit was on Name, but this check is on CompareValue. A game whose name
            // contains the query but whose compare value doesn't is dropped.
            string cmpQuery = query.ToLowerInvariant();
            DbSearchResult[] ret = matches.Select(dbGame => new DbSearchResult(dbGame.Game, dbGame.CompareValue.ToLowerInvariant().Contains(cmpQuery)))
                .Where(r => r.HasMatchingGame)
                .ToArray();

            // In contains mode, applicationPath is not used to filter results.
            return new(ret);
        }

        // Equality mode leaves the final filtering, including applicationPath, to
        // FilterGamesWhereCompareNameMatches.
        return FilterGamesWhereCompareNameMatches(query, matches, applicationPath);
    }

    /// <summary>
    /// Runs one SQLite pass in each step of <see cref="CautiousSearchForSimilarGameWithOptionalPlatformAsync"/>, applying ValtaLor-compatible ORDER BY and LIMIT when requested.
    /// </summary>
    /// <param name="gamesQuery">The predicated games query to match and return from, though this method may dispose it.</param>
    /// <param name="queryCompareValue">The complete string to match as a compare value in the SQLite query.</param>
    /// <param name="queryWords">The full raw string's words, except some words excluded by <c>RemoveTheseWords</c>, split by spaces.</param>
    /// <param name="applicationPath">The Steam- or ValtaLor-exe path of the game.</param>
    /// <param name="candidateLimit">If provided, <c>LIMIT</c> the results to the given number.</param>
    /// <param name="cancellationToken">Optional cancellation token.</param>
    /// <returns>The <c>CompareName</c> values of resulting games, or none.</returns>
    /// <remarks>This method gathers possible game candidates for all steps of <see cref="CautiousSearchForSimilarGameWithOptionalPlatformAsync"/>
    /// with an initial SQLite/EFCore query, and ensures they may be added before returning results.</remarks>
    /// <exception cref="OperationCanceledException">If the operation was cancelled by <paramref name="cancellationToken"/>.</exception>
    private static async Task<List<SearchCandidate>> SearchCautiousPass(IQueryable<DbGame> gamesQuery, string queryCompareValue,
        string[] queryWords, string? applicationPath, int? candidateLimit, CancellationToken cancellationToken)
    {
        // Without this guard an empty value would skip every word filter, and the broad query
        // would return every game that has a non-empty CompareName.
        if (string.IsNullOrWhiteSpace(queryCompareValue))
        {
            return [];
        }

        // Strong matches need the whole CompareName to equal the normalised query.
        List<SearchCandidate> strongMatches = await gamesQuery
                                                    .Where(g => g.CompareName == queryCompareValue)
                                                    .Select(g => new SearchCandidate(g, g.Name, g.CompareName))
                                                    .ToListAsync(cancellationToken);

        // Strong matches are excluded here so the two lists never hold the same game.
        IQueryable<DbGame> broadCandidates = gamesQuery
                                                    .Where(g => g.CompareName != queryCompareValue);
        // Each word adds its own Contains filter, so every word must appear as a substring. For
        // example, "zelda wild" matches "legend of zelda breath of the wild".
        foreach (string queryWord in queryCompareValue.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            broadCandidates = broadCandidates.Where(g => g.CompareName.Contains(queryWord));
        }

        // The order is fixed before any limit, so Take always keeps the same games for the same
        // data.
        broadCandidates = broadCandidates.OrderBy(g => g.CompareName).ThenBy(g => g.Name).ThenBy(g => g.DatabaseID);
        if (candidateLimit.HasValue)
        {
            // The limit applies only to broad matches; strong matches are never capped.
            broadCandidates = broadCandidates.Take(candidateLimit.Value);
        }

        List<SearchCandidate> broadMatches = await broadCandidates
                                                    .Select(g => new SearchCandidate(g, g.Name, g.CompareName))
                                                    .ToListAsync(cancellationToken);

        // Strong matches come first. GameCanAdd runs after the limit, so fewer than candidateLimit
        // broad matches may come back.
        return [.. strongMatches.Where(g => GameCanAdd(g.Game, applicationPath)), .. broadMatches.Where(g => GameCanAdd(g.Game, applicationPath))];
    }

    #endregion
    #endregion
}
