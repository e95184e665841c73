using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using Unbroken.ValtaLor.LocalDb.DbModels;
using Unbroken.ValtaLor.LocalDb.Models;

namespace Unbroken.ValtaLor.LocalDb
{
	public static partial class GamesDb {

		public static async Task<string> GetValidPlatformNameAsync(string name, CancellationToken? cancelToken = null) {
			var clean = name.Trim();
			// Lookups use the scrape value of the name, so an alias can resolve before the tables
			// are searched.
			name = GetPlatformScrapeValueFunc(clean);
			var normalizedName = name.ToLowerInvariant();

			var context = LocalDbContextFactory.CreateReadOnlyContext();

			try {
				// Names are compared lowercased on both sides. The returned name is trimmed.
				var platform = await context.Platforms.FirstOrDefaultAsync(p => p.Name.ToLower() == normalizedName, cancelToken ?? CancellationToken.None);

				if (platform != null)
					return platform.Name.Trim();

				var alternateNames = await context.PlatformAlternateNames.Where(p => p.Alternate.ToLower() == normalizedName).Take(2).ToListAsync(cancelToken ?? CancellationToken.None);

				// An empty string means the platform is unknown. PlatformsMatchAsync relies on
				// this.
				if (alternateNames.Count == 0)
					return string.Empty;

				// When two alternate-name rows match, the name is ambiguous, so the alternate text
				// itself is returned instead of picking one platform. Take(2) only detects that
				// ambiguity without loading every row.
				return alternateNames.Count == 1 ? alternateNames[0].Name.Trim() : alternateNames[0].Alternate.Trim();
			}
			finally {
				// The context is disposed even when the query throws or is cancelled.
				await context.DisposeAsync();
			}
		}

		public static async Task<bool> PlatformsMatchAsync(string platform1, string platform2, bool convertScrapeAs = true, CancellationToken? cancelToken = null) {
			if (string.IsNullOrEmpty(platform1))
				return false;

			if (string.IsNullOrEmpty(platform2))
				return false;

			platform1 = platform1.Trim();
			platform2 = platform2.Trim();

			if (platform1.Length == 0 || platform2.Length == 0)
				return false;

			// An exact case-insensitive match avoids the two database lookups.
			if (platform1.Equals(platform2, StringComparison.OrdinalIgnoreCase))
				return true;

			string p1ValidName;
			string p2ValidName;
			// Without conversion, the resolved names are just the trimmed inputs, so only the
			// direct comparison applies.
			if (convertScrapeAs) {
				p1ValidName = await GetValidPlatformNameAsync(platform1);
				p2ValidName = await GetValidPlatformNameAsync(platform2);
			}
			else {
				p1ValidName = platform1;
				p2ValidName = platform2;
			}

			// Each raw name is compared with the other's resolved name, then the two resolved
			// names are compared. An empty resolved name means the lookup found nothing, so it
			// must not take part in a comparison.
			if (!string.IsNullOrWhiteSpace(p2ValidName) && platform1.Equals(p2ValidName, StringComparison.OrdinalIgnoreCase))
				return true;

			if (!string.IsNullOrWhiteSpace(p1ValidName) && platform2.Equals(p1ValidName, StringComparison.OrdinalIgnoreCase))
				return true;

			if (!string.IsNullOrWhiteSpace(p1ValidName) && !string.IsNullOrWhiteSpace(p2ValidName) && p1ValidName.Equals(p2ValidName, StringComparison.OrdinalIgnoreCase))
				return true;

			return false;
		}
#if RAW_SQL_SEARCH

		/// <summary>
		/// If the file has parentheticals, are any of them the same as one of the results' parentheticals? This would indicate titles like "Quest (China)"
		/// </summary>
		private static bool ParentheticalMatches(string resultParensValue, string source, bool treatSourceAsPath = false) {
			if (string.IsNullOrWhiteSpace(source))
				return false;

			try {
				// Only the file name is compared, so a bracketed folder name in the path never
				// matches.
				var value = treatSourceAsPath ? Path.GetFileNameWithoutExtension(source) : source;
				var matches = Regex.Matches(value, @"\([^\)]*\)");
				foreach (Match m in matches) {
					// The surrounding brackets are stripped, so "(USA)" compares as "USA".
					var parenValue = m.Value.Substring(1, m.Length - 2).Trim();

					if (resultParensValue.Equals(parenValue, StringComparison.InvariantCultureIgnoreCase) ||
						parenValue.Equals(resultParensValue, StringComparison.InvariantCultureIgnoreCase)) {

						return true;
                    }
                }
			}
			catch { }

			return false;
		}

		/// <summary>
		/// Candidates are taken in three tiers, and the first tier that yields anything wins. The
		/// first tier holds candidates whose bracketed tag also appears in the file name or the
		/// query. The second holds candidates with no bracketed tag at all. The third holds
		/// everything. Keying by DatabaseID keeps one result per game, even when both its title and
		/// an alternate name matched.
		/// </summary>
		private static List<DbSearchResult> PrioritizeSearchResults(IEnumerable<SearchCandidate> candidates, string query, string applicationPath) {
			var results = new Dictionary<int, DbSearchResult>();

			foreach (var candidate in candidates) {
				var matches = Regex.Matches(candidate.MatchValue, @"\([^\)]*\)");

				foreach (Match m in matches) {
					var parenValue = m.Value.Substring(1, m.Length - 2).Trim();

					// One shared tag is enough. For example, "(China)" in both "Quest (China)" and
					// "Quest (China).zip" qualifies the candidate.
					if (ParentheticalMatches(parenValue, applicationPath, true) || ParentheticalMatches(parenValue, query, false)) {
						results.TryAdd(candidate.Game.DatabaseID, new DbSearchResult(candidate.Game));
						break;
					}
				}
			}

			if (results.Count > 0)
				return results.Values.ToList();

			// Untagged titles are preferred over tagged ones whose tags matched nothing.
			foreach (var candidate in candidates.Where(r => !Regex.IsMatch(r.MatchValue, @"\([^\)]*\)"))) {
				results.TryAdd(candidate.Game.DatabaseID, new DbSearchResult(candidate.Game));
			}

			if (results.Count > 0)
				return results.Values.ToList();

			foreach (var candidate in candidates) {
				results.TryAdd(candidate.Game.DatabaseID, new DbSearchResult(candidate.Game));
			}

			return results.Values.ToList();
		}

		private static bool IsContainsMatch(string compareValue, string queryCompareValue) {
			// A substring hit counts unless the title is the query followed only by digits. With
			// query "doom", "doom2" is rejected here and then fails the word check, because
			// "doom2" is not the word "doom". "doom eternal" is accepted.
			if (compareValue.Contains(queryCompareValue) && !Regex.IsMatch(compareValue, $"^{Regex.Escape(queryCompareValue)}\\d+$")) {
				return true;
			}

			// Fallback rule: every query word must appear as a whole word in the value, in any
			// order. For example, "mario super" matches "super mario world".
			var queryWords = queryCompareValue.Split(' ');
			var compareWords = compareValue.Split(' ');
			foreach (var queryWord in queryWords) {
				var found = false;

				foreach (var compareWord in compareWords) {
					if (compareWord.Trim().Equals(queryWord.Trim())) {
						found = true;
						break;
					}
				}

				if (!found) {
					return false;
                }
			}

			return true;
		}

		private static async Task<List<DbSearchResult>> LoadAlternateNamesAsync(List<DbSearchResult> results, CancellationToken cancellationToken) {
			var ids = results
				.SelectMany(r => r.Games ?? [])
				.Select(g => g.DatabaseID)
				.Distinct()
				.ToArray();

			// With no game IDs, each result still gets an empty list, so AlternateNames is never
			// left null by this method.
			if (ids.Length == 0) {
				foreach (var result in results) {
					result.AlternateNames = [];
				}

				return results;
			}

			await using var db = LocalDbContextFactory.CreateReadOnlyContext();

			var alternateNames = await db.GameAlternateNames
				.AsNoTracking()
				.Where(a => ids.Contains(a.DatabaseID))
				.ToListAsync(cancellationToken);

			var alternateNameLookup = alternateNames
				.GroupBy(a => a.DatabaseID)
				.ToDictionary(g => g.Key, g => g.Select(a => a.Name.Trim()).Distinct().ToList());

			foreach (var result in results) {
				var gameIds = (result.Games ?? []).Select(g => g.DatabaseID).Distinct();
				result.AlternateNames = gameIds
					.SelectMany(id => alternateNameLookup.TryGetValue(id, out var names) ? names : [])
					.Distinct()
					.ToList();
			}

			return results;
		}

		private static async Task<List<SearchCandidate>> SearchGamesAsync(
			IQueryable<DbGame> gamesQuery,
			string queryCompareValue,
			bool queryContains,
			CancellationToken cancellationToken,
			int? candidateLimit = null) {
			var allowedIdsQuery = gamesQuery
				.Where(g => queryCompareValue.Contains(g.Title.ToLower()) || g.Title.ToLower().StartsWith(queryCompareValue))
				.Select(g => g.DatabaseID);
			if (candidateLimit.HasValue)
				allowedIdsQuery = allowedIdsQuery.Take(candidateLimit.Value * 2);
			var allowedIds = await allowedIdsQuery.ToListAsync(cancellationToken);
			if (allowedIds.Count == 0)
				return [];

			var gamesCommandText = """
				SELECT g."Platform", g."Title", g.DatabaseID, g.Abbreviation, g.Notes, g.GenreString, g.Developer, g.Publisher, g.MaxPlayers, g.CommunityRating, g.StarRatingFloat, g.ReleaseYear, g.ReleaseDateString, g.DateModified, g.Status, g.WikipediaId, g.VideoUrl, g.StarRating, g.Portable, g.ManualPath, g.MusicPath, g.MusicVolume, g.RootFolder, g.Configuration, g.WikipediaUrl, g.SteamAppId, g.BreakpointerId, g.EmulatorId
				FROM "Games" AS g
				WHERE (instr(@queryCompareValue, lower(g.Title)) > 0 OR lower(g.Title) LIKE @queryCompareValuePrefix ESCAPE '\')
				""";

			gamesCommandText = $"{gamesCommandText}\nAND g.DatabaseID IN (SELECT value FROM json_each(@allowedIds))";

			// Twice the candidate limit is read, because the in-memory check may drop rows. A
			// limit of 200 reads up to 400 rows.
			gamesCommandText = candidateLimit.HasValue
				? $"{gamesCommandText}\nLIMIT {candidateLimit.Value * 2}"
				: gamesCommandText;

			var gamesCommand = LocalDbContextFactory.GetReadOnlyCommand(gamesCommandText);
			gamesCommand.Parameters.AddWithValue("@queryCompareValue", queryCompareValue);
			gamesCommand.Parameters.AddWithValue("@queryCompareValuePrefix", $"{queryCompareValue}%");
			gamesCommand.Parameters.AddWithValue("@allowedIds", $"[{string.Join(",", allowedIds.Select(id => id.ToString(CultureInfo.InvariantCulture)))}]");

			var candidates = new List<SearchCandidate>();
			await using (gamesCommand)
			await using (var gamesReader = await gamesCommand.ExecuteReaderAsync(cancellationToken) as Microsoft.Data.Sqlite.SqliteDataReader) {
				if (gamesReader == null)
					throw new InvalidOperationException("Unable to read LocalDB Games.");

				while (await gamesReader.ReadAsync(cancellationToken)) {
					var game = GetGame(gamesReader);
					var compareValue = GetComparisonValue(game.Title);

					// With queryContains set, every row returned by SQL is kept and the word rules
					// are skipped.
					if (queryContains || IsContainsMatch(compareValue, queryCompareValue))
						candidates.Add(new SearchCandidate(game, compareValue));
				}
			}

			return candidates;
		}

		private static async Task<List<SearchCandidate>> SearchAlternateNamesAsync(
			IQueryable<DbAlternateName> alternateNamesQuery,
			IQueryable<DbGame> gamesQuery,
			string queryCompareValue,
			bool queryContains,
			CancellationToken cancellationToken,
			int? candidateLimit = null) {
			var allowedIdsQuery = alternateNamesQuery
				.Where(a => queryCompareValue.Contains(a.Name.ToLower()) || a.Name.ToLower().StartsWith(queryCompareValue))
				.Select(a => a.DatabaseID)
				.Where(id => gamesQuery.Any(g => g.DatabaseID == id))
				.Distinct();
			if (candidateLimit.HasValue)
				allowedIdsQuery = allowedIdsQuery.Take(candidateLimit.Value * 2);
			var allowedIds = await allowedIdsQuery.ToListAsync(cancellationToken);
			if (allowedIds.Count == 0)
				return [];

			var alternateCommandText = """
				SELECT g."Platform", g."Title", g.DatabaseID, g.Abbreviation, g.Notes, g.GenreString, g.Developer, g.Publisher, g.MaxPlayers, g.CommunityRating, g.StarRatingFloat, g.ReleaseYear, g.ReleaseDateString, g.DateModified, g.Status, g.WikipediaId, g.VideoUrl, g.StarRating, g.Portable, g.ManualPath, g.MusicPath, g.MusicVolume, g.RootFolder, g.Configuration, g.WikipediaUrl, g.SteamAppId, g.BreakpointerId, g.EmulatorId, a."Name"
				FROM "AlternateNames" AS a
				INNER JOIN "Games" AS g ON g.DatabaseID = a.DatabaseID
				WHERE (instr(@queryCompareValue, lower(a."Name")) > 0 OR lower(a."Name") LIKE @queryCompareValuePrefix ESCAPE '\')
				""";

			alternateCommandText = $"{alternateCommandText}\nAND g.DatabaseID IN (SELECT value FROM json_each(@allowedIds))";

			alternateCommandText = candidateLimit.HasValue
				? $"{alternateCommandText}\nLIMIT {candidateLimit.Value * 2}"
				: alternateCommandText;

			var alternateCommand = LocalDbContextFactory.GetReadOnlyCommand(alternateCommandText);
			alternateCommand.Parameters.AddWithValue("@queryCompareValue", queryCompareValue);
			alternateCommand.Parameters.AddWithValue("@queryCompareValuePrefix", $"{queryCompareValue}%");
			alternateCommand.Parameters.AddWithValue("@allowedIds", $"[{string.Join(",", allowedIds.Select(id => id.ToString(CultureInfo.InvariantCulture)))}]");

			var candidates = new List<SearchCandidate>();
			await using (alternateCommand)
			await using (var alternateReader = await alternateCommand.ExecuteReaderAsync(cancellationToken) as Microsoft.Data.Sqlite.SqliteDataReader) {
				if (alternateReader == null)
					throw new InvalidOperationException("Unable to read LocalDB AlternateNames.");

				while (await alternateReader.ReadAsync(cancellationToken)) {
					var game = GetGame(alternateReader);
					// The compare value comes from the alternate name, but the result is still the
					// game it belongs to.
					var compareValue = GetComparisonValue(alternateReader.GetString(alternateReader.GetOrdinal("Name")));

					if (queryContains || IsContainsMatch(compareValue, queryCompareValue))
						candidates.Add(new SearchCandidate(game, compareValue));
				}
			}

			return candidates;
		}

		private static async Task<List<DbSearchResult>> SearchInternal(
			IQueryable<DbGame> gamesQuery,
			IQueryable<DbAlternateName> alternateNamesQuery,
			string query,
			string applicationPath,
			bool queryContains,
			CancellationToken cancellationToken,
			int? resultLimit = null,
			int? candidateLimit = null,
			bool loadAlternateNames = true) {
			var queryCompareValue = GetComparisonValue(query);
			var candidates = new List<SearchCandidate>();

			var gameCandidates = await SearchGamesAsync(gamesQuery, queryCompareValue, queryContains, cancellationToken, candidateLimit);
			candidates.AddRange(gameCandidates);

			var alternateCandidates = await SearchAlternateNamesAsync(alternateNamesQuery, gamesQuery, queryCompareValue, queryContains, cancellationToken, candidateLimit);
			candidates.AddRange(alternateCandidates);

			var selectedResults = PrioritizeSearchResults(candidates, query, applicationPath);
			// The limit is applied after prioritising, so the preferred tier fills the results
			// first.
			if (resultLimit.HasValue && selectedResults.Count > resultLimit.Value)
				selectedResults = selectedResults.Take(resultLimit.Value).ToList();

			if (selectedResults.Count == 0 && !queryContains) {
				// An exact-style search that finds nothing is retried once in contains mode with
				// no candidate limit. The retry passes true, so it cannot recurse again.
				return await SearchInternal(gamesQuery, alternateNamesQuery, query, applicationPath, true, cancellationToken, resultLimit, null, loadAlternateNames);
			}

			return loadAlternateNames
				? await LoadAlternateNamesAsync(selectedResults, cancellationToken)
				: selectedResults;
		}

		private static async Task<List<DbSearchResult>> SearchExactInternal(
			IQueryable<DbGame> gamesQuery,
			IQueryable<DbAlternateName> alternateNamesQuery,
			string query,
			string applicationPath,
			CancellationToken cancellationToken) {
			var queryCompareValue = GetComparisonValue(query);
			var exactCandidates = await SearchGamesAsync(gamesQuery, queryCompareValue, false, cancellationToken);
			var candidates = new List<SearchCandidate>(exactCandidates);

			var alternateCandidates = await SearchAlternateNamesAsync(alternateNamesQuery, gamesQuery, queryCompareValue, false, cancellationToken);
			candidates.AddRange(alternateCandidates);

			var exactResults = PrioritizeSearchResults(candidates, query, applicationPath);
			return await LoadAlternateNamesAsync(exactResults, cancellationToken);
		}

		private static async Task<DbSearchResults> SearchGroupedInternal(
			IQueryable<DbGame> gamesQuery,
			IQueryable<DbAlternateName> alternateNamesQuery,
			string query,
			string applicationPath,
			CancellationToken cancellationToken) {
			var exactMatches = await SearchExactInternal(gamesQuery, alternateNamesQuery, query, applicationPath, cancellationToken);
			// Games already found as exact matches are excluded from the partial search, so no
			// game appears in both lists.
			var ignoredIds = exactMatches.Where(r => r.Game != null).Select(r => r.Game!.DatabaseID).ToHashSet();

			var filteredGamesQuery = ignoredIds.Count == 0
				? gamesQuery
				: gamesQuery.Where(g => !ignoredIds.Contains(g.DatabaseID));

			var filteredAlternateNamesQuery = ignoredIds.Count == 0
				? alternateNamesQuery
				: alternateNamesQuery.Where(a => !ignoredIds.Contains(a.DatabaseID));

			// Partial search is capped at 25 results from up to 200 candidates. Alternate names
			// are loaded afterwards, so only the kept results are queried.
			var partialMatches = await SearchInternal(
				filteredGamesQuery,
				filteredAlternateNamesQuery,
				query,
				applicationPath,
				true,
				cancellationToken,
				25,
				200,
				false);

			partialMatches = await LoadAlternateNamesAsync(partialMatches, cancellationToken);

			return new DbSearchResults(exactMatches, partialMatches);
		}

		private static async Task<List<DbSearchResult>> SearchPartialInternal(
			IQueryable<DbGame> gamesQuery,
			IQueryable<DbAlternateName> alternateNamesQuery,
			string query,
			string applicationPath,
			CancellationToken cancellationToken,
			IEnumerable<int>? idsToIgnore = null,
			int resultLimit = 25,
			int candidateLimit = 200) {
			// A null ignore list means nothing is excluded.
			var ignoredIds = idsToIgnore?.ToHashSet() ?? [];

			var filteredGamesQuery = ignoredIds.Count == 0
				? gamesQuery
				: gamesQuery.Where(g => !ignoredIds.Contains(g.DatabaseID));

			var filteredAlternateNamesQuery = ignoredIds.Count == 0
				? alternateNamesQuery
				: alternateNamesQuery.Where(a => !ignoredIds.Contains(a.DatabaseID));

			var partialMatches = await SearchInternal(
				filteredGamesQuery,
				filteredAlternateNamesQuery,
				query,
				applicationPath,
				true,
				cancellationToken,
				resultLimit,
				candidateLimit,
				false);

			return await LoadAlternateNamesAsync(partialMatches, cancellationToken);
		}

		private static async Task<List<DbSearchResult>> Search(
			string platform,
			string query,
			string applicationPath,
			HashSet<int>? idsToIgnore = null,
			bool skipSteam = false,
			bool queryContains = false,
			bool includeAlternateNames = false,
			CancellationToken? cancelToken = null) {
			idsToIgnore ??= [];

			var db = LocalDbContextFactory.CreateReadOnlyContext();

			try {
				var ct = cancelToken ?? CancellationToken.None;

				// Only games on the exact platform name are considered. With skipSteam set, games
				// carrying a Steam app ID are left out.
				var gamesQuery = db.Games.AsNoTracking()
					.Where(g => g.Platform == platform && !idsToIgnore.Contains(g.DatabaseID) && (!skipSteam || g.SteamAppId == null));

				var alternateNamesQuery = db.GameAlternateNames.AsNoTracking()
					.Where(a => !idsToIgnore.Contains(a.DatabaseID));

				// No result or candidate limit is applied here. includeAlternateNames decides
				// whether the extra lookup runs.
				return await SearchInternal(gamesQuery, alternateNamesQuery, query, applicationPath, queryContains, ct, null, null, includeAlternateNames);
			}
			finally {
				await db.DisposeAsync();
			}
		}

		private static async Task<List<DbSearchResult>> SearchAllPlatforms(
			string query,
			string applicationPath,
			HashSet<int>? idsToIgnore = null,
			bool skipSteam = false,
			bool queryContains = false,
			bool includeAlternateNames = false,
			CancellationToken? cancelToken = null) {
			idsToIgnore ??= [];

			var db = LocalDbContextFactory.CreateReadOnlyContext();

			try {
				var ct = cancelToken ?? CancellationToken.None;

				var gamesQuery = db.Games.AsNoTracking()
					.Where(g => !idsToIgnore.Contains(g.DatabaseID) && (!skipSteam || g.SteamAppId == null));

				var alternateNamesQuery = db.GameAlternateNames.AsNoTracking()
					.Where(a => !idsToIgnore.Contains(a.DatabaseID));

				// Same as Search, except there is no platform filter.
				return await SearchInternal(gamesQuery, alternateNamesQuery, query, applicationPath, queryContains, ct, null, null, includeAlternateNames);
			}
			finally {
				await db.DisposeAsync();
			}
		}

#endif
	}
}
