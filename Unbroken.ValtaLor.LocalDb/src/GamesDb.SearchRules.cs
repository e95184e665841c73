using System.Text.RegularExpressions;
using Unbroken.ValtaLor.LocalDb.DbModels;
using Unbroken.ValtaLor.LocalDb.Models;

namespace Unbroken.ValtaLor.LocalDb;

public static partial class GamesDb
{
    /// <summary>
    /// Punctuation, which the similar-game searches turn into spaces.
    /// </summary>
    private const string RemoveFromQueriesFindSimilarDbGamesEtc = @"[^\p{L}\p{N}\s]";

    /// <summary>
    /// Words left out of a title before comparing.
    /// </summary>
    private static readonly string[] RemoveTheseWords = ["the", "a", "an", "and"];

    /// <summary>
    /// Broad candidates read at most by a cautious broadening pass.
    /// </summary>
    private const int CandidateLimit = 200;

    /// <summary>
    /// A title at least this similar (see <see cref="GetStringSimilarity"/>) to the query matches.
    /// </summary>
    private const double SimilarTitleThreshold = 0.8;

    /// <summary>
    /// Set by the host: removes the dashes from a title; null until assigned.
    /// </summary>
    public static Func<string, string>? StripDashesFromSingleFunc { get; set; }

    public partial class DbSearchResults
    {
        public static DbSearchResults Empty { get; } = new(Array.Empty<DbSearchResult>(), false);

        /// <summary>
        /// Every candidate is a matching result, once per game; the candidates are kept for a
        /// later merge.
        /// </summary>
        internal DbSearchResults(List<SearchCandidate> candidates, bool usedAllGamesSearch)
            : this(candidates.DistinctBy(c => c.Game.DatabaseID).Select(c => new DbSearchResult(c.Game, true)).ToList(), usedAllGamesSearch)
        {
            CandidateGames.AddRange(candidates);
        }

        public bool HasGamesResults => this.Any(r => r.HasMatchingGame);

        /// <summary>
        /// The suggestion matches no game, or fewer games than the current results.
        /// </summary>
        internal static bool SuggestedResultsAreClearlyWorse(DbSearchResults current, DbSearchResults suggested)
        {
            var suggestedMatches = suggested.Count(r => r.HasMatchingGame);
            return suggestedMatches == 0 || suggestedMatches < current.Count(r => r.HasMatchingGame);
        }
    }

    /// <summary>
    /// Broadening is worth it only when the platform pass matched no game and words are left to
    /// search for.
    /// </summary>
    private static bool ShouldRunCautiousBroadenPass(DbSearchResults results, string text, string queryCompareValue, int queryWordCount)
    {
        return !results.HasGamesResults && queryWordCount > 0 && !string.IsNullOrWhiteSpace(queryCompareValue);
    }

    /// <summary>
    /// Lower case, punctuation as spaces, single spaces, without <see cref="RemoveTheseWords"/>.
    /// </summary>
    private static string GetRuleCompareValue(string? title)
    {
        var words = Regex.Replace((title ?? string.Empty).ToLowerInvariant(), RemoveFromQueriesFindSimilarDbGamesEtc, " ")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Except(RemoveTheseWords);
        return string.Join(' ', words);
    }

    /// <summary>
    /// Ranks, once per game, the candidates whose compare value or name equals the query, then
    /// (unless strongCompareOnly) those holding every query word as a whole word, then those
    /// whose title is similar to the query. Others are dropped.
    /// </summary>
    private static IReadOnlyList<DbSearchResult> MapSearchResultsWithRules(string queryCompareValue, string[] queryWords, List<SearchCandidate> candidates,
        bool strongCompareOnly, string? applicationPath)
    {
        var query = GetRuleCompareValue(queryCompareValue);
        var words = queryWords.Select(GetRuleCompareValue).Where(w => w.Length > 0).ToArray();
        var ranked = new List<(DbSearchResult Result, int Rank, double Similarity)>();
        var added = new HashSet<int>();

        foreach (var candidate in candidates)
        {
            if (added.Contains(candidate.Game.DatabaseID) || !GameCanAdd(candidate.Game, applicationPath))
                continue;

            var compareValue = GetRuleCompareValue(candidate.CompareValue);
            var similarity = GetStringSimilarity(query, compareValue);
            int rank;
            if (compareValue == query || GetRuleCompareValue(candidate.MatchValue) == query)
                rank = 0;
            else if (strongCompareOnly)
                continue;
            else if (words.Length > 0 && words.All(w => compareValue.Split(' ').Contains(w)))
                rank = 1;
            else if (similarity >= SimilarTitleThreshold)
                rank = 2;
            else
                continue;

            added.Add(candidate.Game.DatabaseID);
            ranked.Add((new DbSearchResult(candidate.Game, true), rank, similarity));
        }

        return ranked.OrderBy(r => r.Rank).ThenByDescending(r => r.Similarity).Select(r => r.Result).ToList();
    }

    private static DbSearchResults MapSearchResultsWithRules(string query, string[] queryWords, List<DbGame> games, string? applicationPath,
        bool usedAllGamesSearch = false)
    {
        var candidates = games.Select(g => new SearchCandidate(g, g.Name ?? string.Empty, g.CompareName ?? g.Name ?? string.Empty)).ToList();
        return new DbSearchResults(MapSearchResultsWithRules(query, queryWords, candidates, strongCompareOnly: false, applicationPath), usedAllGamesSearch);
    }

    private static List<SearchCandidate> AppendCautiousCandidatesWithoutDuplicates(List<SearchCandidate> candidates, List<SearchCandidate> more)
    {
        var ids = candidates.Select(c => c.Game.DatabaseID).ToHashSet();
        return [.. candidates, .. more.Where(c => ids.Add(c.Game.DatabaseID))];
    }

    /// <summary>
    /// The games whose compare name matches the query; when none does (a hit through an
    /// alternate name), every equality hit stays. Each game once.
    /// </summary>
    private static List<DbSearchResult> FilterGamesWhereCompareNameMatches(string query, List<SearchCandidate> matches, string? applicationPath)
    {
        var queryCompareValue = GetRuleCompareValue(query);
        var addable = matches.Where(m => GameCanAdd(m.Game, applicationPath)).DistinctBy(m => m.Game.DatabaseID).ToList();
        var compareNameMatches = addable.Where(m => GetRuleCompareValue(m.CompareValue) == queryCompareValue).ToList();
        return (compareNameMatches.Count > 0 ? compareNameMatches : addable).Select(m => new DbSearchResult(m.Game, true)).ToList();
    }

    /// <summary>
    /// A game needs a name; a Steam launch path (steam://rungameid/ID) rules out games bound to
    /// another app id.
    /// </summary>
    private static bool GameCanAdd(DbGame game, string? applicationPath)
    {
        if (string.IsNullOrWhiteSpace(game.Name))
            return false;

        var steamLaunch = Regex.Match(applicationPath ?? string.Empty, @"^steam://rungameid/(\d+)", RegexOptions.IgnoreCase);
        return !steamLaunch.Success || game.SteamAppId is null || game.SteamAppId.Value.ToString() == steamLaunch.Groups[1].Value;
    }

    /// <summary>
    /// The adjacent letter pairs of each word, from the first 100 characters only.
    /// </summary>
    private static char[][] WordLetterPairs(string text)
    {
        if (text.Length > 100)
            text = text[..100];

        return text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .SelectMany(word => Enumerable.Range(0, word.Length - 1).Select(i => new[] { word[i], word[i + 1] }))
            .ToArray();
    }
}
