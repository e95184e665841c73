/*
 * Read-only lookups over the local games database. Each public query opens its own context from
 * LocalDbContextFactory.CreateReadOnlyContext, except that
 * GetRecommendedEmulatorNameForPlatformAsync can borrow a caller's context. The Get*IdsBy* methods
 * each read two columns of every game and fold them in memory into value-to-id-set indexes.
 * GetLikelyPlatform matches a free-text name against platforms that already have their alternate
 * names loaded, through four passes that grow looser. GetComparisonValue reduces a title to an
 * upper-case key that ignores punctuation, bracketed tags, leading articles and Roman numerals up
 * to VIII.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.RegularExpressions;
using Unbroken.ValtaLor.LocalDb.DbModels;
using Unbroken.ValtaLor.LocalDb.Models;

namespace Unbroken.ValtaLor.LocalDb;

public static partial class GamesDb
{
    /// <summary>
    /// Builds a comparison key for a title. For example, "Street Fighter II: The World Warrior"
    /// becomes " Street Fighter II  The World Warrior " after padding and the colon step. It
    /// becomes " Street Fighter 2 ..." after the numeral step, and then " STREET FIGHTER 2  WORLD
    /// WARRIOR " once " THE " is dropped. Collapsing the spaces and trimming gives "STREET FIGHTER
    /// 2 WORLD WARRIOR".
    /// </summary>
    static string GetComparisonValue(string title)
    {
        // Null and empty both map to an empty key, so two untitled entries compare equal.
        if (string.IsNullOrEmpty(title))
        {
            return string.Empty;
        }

        // These three patterns strip every (...), [...] and {...} group, such as region or dump
        // tags. They do not nest: "(a (b) c)" leaves " c)" behind.
        title = Regex.Replace(title, @"\([^)]*\)", string.Empty);
        title = Regex.Replace(title, @"\[[^\]]*\]", string.Empty);
        title = Regex.Replace(title, @"\{[^\}]*\}", string.Empty);

        // A trailing article is moved to the front, so "Zelda, The" becomes "The Zelda". The later
        // " THE " removal then drops it, which makes "Zelda, The" and "The Zelda" produce the same
        // key.
        if (title.Trim().EndsWith(", The", StringComparison.OrdinalIgnoreCase))
        {
            title = "The " + title.Substring(0, title.Length - 5);
        }
        else if (title.Trim().EndsWith(", A", StringComparison.OrdinalIgnoreCase))
        {
            title = "A " + title.Substring(0, title.Length - 3);
        }
        else if (title.Trim().EndsWith(", An", StringComparison.OrdinalIgnoreCase))
        {
            title = "An " + title.Substring(0, title.Length - 4);
        }

        // The padding lets the space-delimited patterns below, such as " II " and " THE ", also
        // match the first and last word of the title.
        title = " " + title + " ";
        // The Roman numeral swaps run before ToUpperInvariant, so they only match upper-case
        // numerals and a lower-case "ii" stays as it is. The article and "AND" removals run after
        // upper-casing, so they match any case. Periods and apostrophes are deleted rather than
        // spaced, so "Don't" becomes "DONT". Each Replace skips overlapping matches: in " A A B "
        // only the first " A " is removed.
        title = title.
            Replace(":", " ").
            Replace(",", " ").
            Replace(".", "").
            Replace("-", " ").
            Replace("/", " ").
            Replace("\\", " ").
            Replace("'", "").
            Replace("\"", " ").
            Replace("&", " ").
            Replace("!", " ").
            Replace("?", " ").
            Replace(" II ", " 2 ").
            Replace(" III ", " 3 ").
            Replace(" IV ", " 4 ").
            Replace(" V ", " 5 ").
            Replace(" VI ", " 6 ").
            Replace(" VII ", " 7 ").
            Replace(" VIII ", " 8 ").
            ToUpperInvariant().
            Replace(" THE ", " ").
            Replace(" AN ", " ").
            Replace(" A ", " ").
            Replace(" AND ", " ");

        // Punctuation replaced by spaces and dropped words leave runs of whitespace, so this
        // collapses them to single spaces before the final trim.
        title = Regex.Replace(title, @"\s{2,}", " ");

        return title.Trim();
    }

    /// <summary>
    /// Gets all emulators from the database.
    /// </summary>
    public static async Task<IReadOnlyCollection<DbEmulator>> GetEmulatorsAsync(
        CancellationToken? cancelToken = null)
    {
        // The context is disposed when the method returns, after ToListAsync has already loaded
        // the rows.
        await using var db = LocalDbContextFactory.CreateReadOnlyContext();

        return await db.Emulators.ToListAsync(cancelToken ?? CancellationToken.None);
    }

    /// <summary>
    /// Gets all emulators from the database, including their supported platforms.
    /// Use this when you need emulator-platform relationship data.
    /// </summary>
    public static async Task<IReadOnlyCollection<DbEmulator>> GetEmulatorsWithPlatformsAsync(
        CancellationToken? cancelToken = null)
    {
        await using var db = LocalDbContextFactory.CreateReadOnlyContext();

        // Include loads each emulator's Platforms navigation in the same query, so callers can
        // read it after the context is gone.
        return await db.Emulators
            .Include(e => e.Platforms)
            .ToListAsync(cancelToken ?? CancellationToken.None);
    }

    /// <summary>
    /// Gets emulators by name (case-insensitive exact match).
    /// </summary>
    /// <param name="name">The emulator name to search for</param>
    /// <param name="cancelToken">Optional cancellation token</param>
    /// <returns>Matching emulators</returns>
    public static async Task<IReadOnlyCollection<DbEmulator>> GetEmulatorsByNameAsync(
        string name,
        CancellationToken? cancelToken = null)
    {
        // The name is compared with ==, which EF Core turns into a database equality test. Whether
        // letter case matters therefore depends on the database, not on this code.
        using var db = LocalDbContextFactory.CreateReadOnlyContext();

        return await db.Emulators
            .AsNoTracking()
            .Where(e => e.Name == name)
            .ToListAsync(cancelToken ?? CancellationToken.None);
    }

    /// <summary>
    /// Gets emulators by name (case-insensitive exact match), including their supported platforms.
    /// Use this when you need emulator-platform relationship data.
    /// </summary>
    /// <param name="name">The emulator name to search for</param>
    /// <param name="cancelToken">Optional cancellation token</param>
    /// <returns>Matching emulators with platform data loaded</returns>
    public static async Task<IReadOnlyCollection<DbEmulator>> GetEmulatorsByNameWithPlatformsAsync(
        string name,
        CancellationToken? cancelToken = null)
    {
        using var db = LocalDbContextFactory.CreateReadOnlyContext();

        // This is the same filter as GetEmulatorsByNameAsync, plus the Platforms navigation.
        return await db.Emulators
            .AsNoTracking()
            .Include(e => e.Platforms)
            .Where(e => e.Name == name)
            .ToListAsync(cancelToken ?? CancellationToken.None);
    }

    /// <summary>
    /// Returns a DbSearchResult even when no game has this id. In that case the result is built
    /// from a null game.
    /// </summary>
    public static async Task<DbSearchResult> GetGameByIdAsync(
        int id,
        bool includeAlternateNames = false,
        CancellationToken? cancelToken = null)
    {
        await using LocalDbContext context = LocalDbContextFactory.CreateReadOnlyContext();

        // Start with the base query
        IQueryable<DbGame> query = context.Games;

        // Conditionally add Include
        if (includeAlternateNames)
        {
            // AlternateNames is only loaded on request, to keep the default single-game lookup to
            // one table.
            query = query.Include(g => g.AlternateNames);
        }

        // Add Where clause
        query = query.Where(g => g.DatabaseID == id);

        // Execute query
        var dbGame = await query.FirstOrDefaultAsync(cancelToken ?? CancellationToken.None);

        return new DbSearchResult(dbGame);
    }

    /// <summary>
    /// Fetches many games in one query, keyed by DatabaseID. Ids with no matching game are simply
    /// missing from the dictionary, and duplicate ids in the list do no harm.
    /// </summary>
    public static async Task<Dictionary<int, DbSearchResult>> GetGamesByIdAsync(
        List<int> ids,
        bool includeAlternateNames = false,
        CancellationToken? cancelToken = null)
    {
        LocalDbContext context = LocalDbContextFactory.CreateReadOnlyContext();

        // Start with the base query
        var query = context.Games.AsNoTracking();

        // Conditionally add Include
        if (includeAlternateNames)
        {
            query = query.Include(g => g.AlternateNames);
        }

        // Add Where clause
        query = query.Where(g => ids.Contains(g.DatabaseID));

        // Execute query
        var dbGames = await query.ToListAsync(cancelToken ?? CancellationToken.None);

        var dictionary = new Dictionary<int, DbSearchResult>();
        foreach (var dbGame in dbGames)
        {
            dictionary[dbGame.DatabaseID] = new DbSearchResult(dbGame);
        }

        return dictionary;
    }

    /// <summary>
    /// When called with a List&lt;int&gt;, this overload wins over the IEnumerable&lt;int&gt;
    /// overload of the same name further down. It projects just the id, CommunityRating and
    /// CommunityRatingCount columns, so no full entities are loaded. The tuple holds the nullable
    /// rating first and the count second.
    /// </summary>
    public static async Task<Dictionary<int, (float?, int)>> GetCommunityStarRatingsByIdAsync(
        List<int> ids,
        CancellationToken? cancelToken = null)
    {
        LocalDbContext context = LocalDbContextFactory.CreateReadOnlyContext();

        var dbGames = await context.Games.
            AsNoTracking().
            Where(g => ids.Contains(g.DatabaseID)).
            Select(g => new { g.DatabaseID, g.CommunityRating, g.CommunityRatingCount }).
            ToListAsync(cancelToken ?? CancellationToken.None);

        var dictionary = new Dictionary<int, (float?, int)>();
        foreach (var dbGame in dbGames)
        {
            dictionary[dbGame.DatabaseID] = (dbGame.CommunityRating, dbGame.CommunityRatingCount);
        }

        return dictionary;
    }

    /// <summary>
    /// Builds a genre-to-ids index by reading every game's genre string and splitting it on
    /// Constants.MultiValueDelimiter.
    /// </summary>
    public static async Task<Dictionary<string, HashSet<int>>> GetGameIdsByGenreAsync(
        CancellationToken? cancelToken = null)
    {
        LocalDbContext context = LocalDbContextFactory.CreateReadOnlyContext();

        // The comparer ignores case, so "Action" and "action" share one set. The key kept is
        // whichever spelling was seen first.
        var genreToIdsDictionary = new Dictionary<string, HashSet<int>>(StringComparer.CurrentCultureIgnoreCase);

        var dbGames = await context.Games.
            AsNoTracking().
            Select(g => new { g.Genres, g.DatabaseID }).
            ToListAsync(cancelToken ?? CancellationToken.None);
        foreach (var dbGame in dbGames)
        {
            // Games with an empty genre string are left out of the index entirely.
            if (dbGame.Genres.Length == 0)
            {
                continue;
            }

            // RemoveEmptyEntries drops blanks between repeated delimiters. The pieces are not
            // trimmed, so a value with surrounding spaces becomes a separate key.
            var genresNames = dbGame.Genres.Split(Constants.MultiValueDelimiter, StringSplitOptions.RemoveEmptyEntries);

            foreach (var genreName in genresNames)
            {
                HashSet<int> gameIdsForGenre;
                if (!genreToIdsDictionary.TryGetValue(genreName, out gameIdsForGenre))
                {
                    gameIdsForGenre = new HashSet<int>();
                    genreToIdsDictionary[genreName] = gameIdsForGenre;
                }

                // The HashSet ignores a repeated genre within one game, so each id appears at most
                // once per genre.
                gameIdsForGenre.Add(dbGame.DatabaseID);
            }
        }

        return genreToIdsDictionary;
    }

    /// <summary>
    /// Same pattern as the genre index, but over Developer. Null and empty developers are skipped.
    /// </summary>
    public static async Task<Dictionary<string, HashSet<int>>> GetGameIdsByDeveloperAsync(
        CancellationToken? cancelToken = null)
    {
        LocalDbContext context = LocalDbContextFactory.CreateReadOnlyContext();

        var developerToIdsDictionary = new Dictionary<string, HashSet<int>>(StringComparer.CurrentCultureIgnoreCase);

        var dbGames = await context.Games.
            AsNoTracking().
            Select(g => new { g.Developer, g.DatabaseID }).
            ToListAsync(cancelToken ?? CancellationToken.None);
        foreach (var dbGame in dbGames)
        {
            if (string.IsNullOrEmpty(dbGame.Developer))
            {
                continue;
            }

            // Semicolon is the valid delimiter according the documentation.  ham-handed could mean the other delimiters.
            var developerNames = dbGame.Developer.Split(Constants.MultiValueDelimiter, StringSplitOptions.RemoveEmptyEntries);

            foreach (var developerName in developerNames)
            {
                HashSet<int> gameIdsForDeveloper;
                if (!developerToIdsDictionary.TryGetValue(developerName, out gameIdsForDeveloper))
                {
                    gameIdsForDeveloper = new HashSet<int>();
                    developerToIdsDictionary[developerName] = gameIdsForDeveloper;
                }

                gameIdsForDeveloper.Add(dbGame.DatabaseID);
            }
        }

        return developerToIdsDictionary;
    }

    /// <summary>
    /// Index from MaxPlayers value to game ids. Games whose MaxPlayers is null are omitted, and
    /// every distinct player count gets its own key.
    /// </summary>
    public static async Task<Dictionary<int, HashSet<int>>> GetGameIdsByMaxPlayersAsync(
        CancellationToken? cancelToken = null)
    {
        LocalDbContext context = LocalDbContextFactory.CreateReadOnlyContext();

        var maxPlayersToIdsDictionary = new Dictionary<int, HashSet<int>>();

        var dbGames = await context.Games.
               AsNoTracking().
               Select(g => new { g.MaxPlayers, g.DatabaseID }).
               ToListAsync(cancelToken ?? CancellationToken.None);
        foreach (var dbGame in dbGames)
        {
            if (!dbGame.MaxPlayers.HasValue)
            {
                continue;
            }

            var playerCount = dbGame.MaxPlayers.Value;

            HashSet<int> gameIdsForPlayerCount;
            if (!maxPlayersToIdsDictionary.TryGetValue(playerCount, out gameIdsForPlayerCount))
            {
                gameIdsForPlayerCount = new HashSet<int>();
                maxPlayersToIdsDictionary[playerCount] = gameIdsForPlayerCount;
            }

            gameIdsForPlayerCount.Add(dbGame.DatabaseID);
        }

        return maxPlayersToIdsDictionary;
    }

    /// <summary>
    /// Platform is a single value per game, so it is used as the key directly without splitting.
    /// Case-variant spellings merge through the comparer.
    /// </summary>
    public static async Task<Dictionary<string, HashSet<int>>> GetGameIdsByPlatformAsync(
        CancellationToken? cancelToken = null)
    {
        LocalDbContext context = LocalDbContextFactory.CreateReadOnlyContext();

        var platformToIdsDictionary = new Dictionary<string, HashSet<int>>(StringComparer.CurrentCultureIgnoreCase);

        var dbGames = await context.Games.
               AsNoTracking().
               Select(g => new { g.Platform, g.DatabaseID }).
               ToListAsync(cancelToken ?? CancellationToken.None);
        foreach (var dbGame in dbGames)
        {
            if (string.IsNullOrEmpty(dbGame.Platform))
            {
                continue;
            }

            HashSet<int> gameIdsForPlatform;
            if (!platformToIdsDictionary.TryGetValue(dbGame.Platform, out gameIdsForPlatform))
            {
                gameIdsForPlatform = new HashSet<int>();
                platformToIdsDictionary[dbGame.Platform] = gameIdsForPlatform;
            }

            gameIdsForPlatform.Add(dbGame.DatabaseID);
        }

        return platformToIdsDictionary;
    }

    /// <summary>
    /// Same splitting and case-insensitive merging as the developer index, applied to Publisher.
    /// </summary>
    public static async Task<Dictionary<string, HashSet<int>>> GetGameIdsByPublisherAsync(
        CancellationToken? cancelToken = null)
    {
        LocalDbContext context = LocalDbContextFactory.CreateReadOnlyContext();

        var publisherToIdsDictionary = new Dictionary<string, HashSet<int>>(StringComparer.CurrentCultureIgnoreCase);

        var dbGames = await context.Games.
               AsNoTracking().
               Select(g => new { g.Publisher, g.DatabaseID }).
               ToListAsync(cancelToken ?? CancellationToken.None);
        foreach (var dbGame in dbGames)
        {
            if (string.IsNullOrEmpty(dbGame.Publisher))
            {
                continue;
            }

            // Semicolon is the valid delimiter according the documentation.  ham-handed could mean the other delimiters.
            var publisherNames = dbGame.Publisher.Split(Constants.MultiValueDelimiter, StringSplitOptions.RemoveEmptyEntries);

            foreach (var publisherName in publisherNames)
            {
                HashSet<int> gameIdsForPublisher;
                if (!publisherToIdsDictionary.TryGetValue(publisherName, out gameIdsForPublisher))
                {
                    gameIdsForPublisher = new HashSet<int>();
                    publisherToIdsDictionary[publisherName] = gameIdsForPublisher;
                }

                gameIdsForPublisher.Add(dbGame.DatabaseID);
            }
        }

        return publisherToIdsDictionary;
    }

    /// <summary>
    /// Groups ids by the ESRB column, which the projection renames to Rating. Ratings are not
    /// split, so a game belongs to at most one rating set.
    /// </summary>
    public static async Task<Dictionary<string, HashSet<int>>> GetGameIdsByRatingAsync(
        CancellationToken? cancelToken = null)
    {
        LocalDbContext context = LocalDbContextFactory.CreateReadOnlyContext();

        var ratingToIdsDictionary = new Dictionary<string, HashSet<int>>(StringComparer.CurrentCultureIgnoreCase);

        var dbGames = await context.Games.
                      AsNoTracking().
                      Select(g => new { Rating = g.ESRB, g.DatabaseID }).
                      ToListAsync(cancelToken ?? CancellationToken.None);
        foreach (var dbGame in dbGames)
        {
            if (string.IsNullOrEmpty(dbGame.Rating))
            {
                continue;
            }

            HashSet<int> gameIdsForRating;
            if (!ratingToIdsDictionary.TryGetValue(dbGame.Rating, out gameIdsForRating))
            {
                gameIdsForRating = new HashSet<int>();
                ratingToIdsDictionary[dbGame.Rating] = gameIdsForRating;
            }

            gameIdsForRating.Add(dbGame.DatabaseID);
        }

        return ratingToIdsDictionary;
    }

    /// <summary>
    /// Unlike the List&lt;int&gt; overload above, this one loads whole DbGame rows and returns them
    /// keyed by DatabaseID.
    /// </summary>
    public static async Task<Dictionary<int, DbGame>> GetCommunityStarRatingsByIdAsync(
        IEnumerable<int> ids,
        CancellationToken? cancelToken = null)
    {
        LocalDbContext context = LocalDbContextFactory.CreateReadOnlyContext();

        var dbGames = await context.Games.
            AsNoTracking().
            Where(g => ids.Contains(g.DatabaseID)).
            ToListAsync(cancelToken ?? CancellationToken.None);

        var dictionary = new Dictionary<int, DbGame>();
        foreach (var dbGame in dbGames)
        {
            dictionary[dbGame.DatabaseID] = dbGame;
        }

        return dictionary;
    }

    /// <summary>
    /// Gets images for a game, optionally filtered by region.
    /// This is a lazy load operation - images are only retrieved when requested.
    /// </summary>
    /// <param name="valtaLorDbId">The ValtaLor database ID of the game</param>
    /// <param name="region">Optional region filter (e.g. "США", "World", "Europe"). If null/empty, returns all images.</param>
    /// <param name="regionPriorities">Ordered list of preferred regions. Used to sort results so preferred regions appear first.</param>
    /// <param name="cancellationToken">Optional cancellation token</param>
    /// <returns>Collection of images for the game, optionally filtered by region and sorted by region priority</returns>
    public static async Task<IEnumerable<DbGameImage>> GetImagesAsync(
        int valtaLorDbId,
        string region,
        IEnumerable<string> regionPriorities,
        CancellationToken? cancellationToken = null)
    {
        // The query is built in two steps so that the region filter is only added when a region is
        // given.
        LocalDbContext context = LocalDbContextFactory.CreateReadOnlyContext();

        var query = context.GameImages
            .AsNoTracking()
            .Where(img => img.DatabaseID == valtaLorDbId);

        // Apply region filter if specified
        if (!string.IsNullOrEmpty(region))
        {
            // An exact region match is applied in the database, before the priority ordering below
            // runs in memory.
            query = query.Where(img => img.Region == region);
        }

        var images = await query.ToListAsync(cancellationToken ?? CancellationToken.None);

        // Regions earlier in the priority list come first; unlisted regions keep their order at the end.
        var priorities = regionPriorities?.ToList() ?? new List<string>();
        return images
            .OrderBy(img =>
            {
                // IndexOf returns the first occurrence, so a region listed twice takes its earlier
                // rank. For example, with priorities ["World", "Europe"], Europe images rank 1 and
                // any other region ranks int.MaxValue.
                int index = priorities.IndexOf(img.Region);
                return index < 0 ? int.MaxValue : index;
            })
            .ToList();
    }

    /// <summary>
    /// Blank or whitespace-only input returns an empty string without touching the database.
    /// Otherwise it loads every platform with its alternate names and resolves the name against
    /// them in memory.
    /// </summary>
    public static async Task<string> GetLikelyPlatformNameAsync(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return string.Empty;
        }

        IReadOnlyCollection<DbPlatform> allPlatforms = await GetAllPlatformsWithAlternateNamesAsync();
        return GetLikelyPlatformName(name, allPlatforms);
    }

    /// <summary>
    /// The caller must pass a non-null name and platforms whose PlatformAlternateNames are loaded,
    /// or the alternate-name passes find nothing. The passes go from strict to loose: exact name,
    /// exact alternate name, name containment, then alternate-name containment. The first pass that
    /// finds something decides the result.
    /// </summary>
    public static DbPlatform? GetLikelyPlatform(string name, IReadOnlyCollection<DbPlatform> allPlatforms)
    {
        if (allPlatforms == null || allPlatforms.Count == 0)
        {
            return null;
        }

        // Do a few normalizations first
        name = name.Replace(" - ", " ");

        // Loop 1: Exact match
        DbPlatform? result = allPlatforms.FirstOrDefault(p =>
        {
            // The comparison is case-insensitive and done with the invariant culture.
            // FirstOrDefault returns the first platform in collection order if several names
            // match.
            return p.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase);
        });

        if (result != null)
        { 
            return result;
        }

        // Loop 2: See if there are any alternate names that match
        result = GetPlatformByAlternateName(allPlatforms, name);

        // GetPlatformByAlternateName is the second, still exact, pass.
        if (result != null)
        {
            return result;
        }

        // Loop 3: Platform name contains the comparison name (or vice versa)
        result = allPlatforms
                .Where(p => p.Name.Contains(name, StringComparison.InvariantCultureIgnoreCase) ||
                            name.Contains(p.Name, StringComparison.InvariantCultureIgnoreCase))
                .Where(p => ((Math.Min(name.Length, p.Name.Length) * 1.0) / Math.Max(name.Length, p.Name.Length)) > 0.6) 
                .OrderByDescending(p => ((Math.Min(p.Name.Length, name.Length) * 1.0) / Math.Max(p.Name.Length, name.Length)))
                .FirstOrDefault();

        if (result != null)
        {
            return result;
        }

        // Loop 4: Platform alternate names contains the comparison name (or vice versa)
        DbPlatform? bestAlternateNamePlatform = null;
        // This holds the best length ratio seen so far across all alternate names. It starts at 0,
        // so a run with no containment match ends at 0 and returns null.
        double maxAlternateNamePlatformPercent = 0;

        foreach (DbPlatform platform in allPlatforms)
        {
            var platformAlternateNames = platform.PlatformAlternateNames;

            if (platformAlternateNames == null ||
                platformAlternateNames.Count == 0)
            {
                continue;
            }

            foreach (var alternateName in platformAlternateNames)
            {
                if (alternateName == null)
                {
                    continue;
                }

                string? alternateNameString = alternateName.Alternate;
                if (string.IsNullOrEmpty(alternateNameString))
                {
                    continue;
                }

                if (alternateNameString.Contains(name, StringComparison.InvariantCultureIgnoreCase) ||
                    name.Contains(alternateNameString, StringComparison.InvariantCultureIgnoreCase))
                {
                    double percentMatch = ((Math.Min(alternateNameString.Length, name.Length) * 1.0) /
                                            Math.Max(alternateNameString.Length, name.Length));

                    // Strictly greater means that when ratios tie, the platform met first keeps
                    // the lead.
                    if (percentMatch > maxAlternateNamePlatformPercent)
                    {
                        // Update the max percent found
                        maxAlternateNamePlatformPercent = percentMatch;

                        // Return the platform
                        bestAlternateNamePlatform = platform;
                    }
                }
            }
        }

        // Here a ratio of exactly 0.6 is accepted, while the platform-name pass above requires
        // more than 0.6.
        if (maxAlternateNamePlatformPercent < 0.6)
        {
            return null;
        }

        return bestAlternateNamePlatform;
    }

    /// <summary>
    /// This walks every platform's loaded alternate names and returns the first platform with a
    /// case-insensitive exact match. Null lists, null entries and empty strings are skipped.
    /// </summary>
    private static DbPlatform? GetPlatformByAlternateName(IReadOnlyCollection<DbPlatform> allPlatforms, string name)
    {
        foreach (DbPlatform platform in allPlatforms)
        {
            var platformAlternateNames = platform.PlatformAlternateNames;

            if (platformAlternateNames == null ||
                platformAlternateNames.Count == 0)
            {
                continue;
            }

            foreach (var alternateName in platformAlternateNames)
            {
                if (alternateName == null)
                {
                    continue;
                }

                string? alternateNameString = alternateName.Alternate;
                if (string.IsNullOrEmpty(alternateNameString))
                {
                    continue;
                }

                if (alternateNameString.Equals(name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return platform;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// When no platform is found, the caller's original text is returned unchanged. The " - "
    /// normalization inside GetLikelyPlatform does not carry over to this fallback.
    /// </summary>
    public static string GetLikelyPlatformName(string name, IReadOnlyCollection<DbPlatform> allPlatforms)
    {
        var result = GetLikelyPlatform(name, allPlatforms);
        return result?.Name ?? name;
    }

    public static async Task<DbPlatform?> GetPlatformByNameAsync(string name, CancellationToken? cancelToken = null)
    {
        // The name first passes through GetValidPlatformNameAsync. The lookup then lowercases both
        // sides, which makes the comparison case-insensitive on the database side.
        var validName = await GetValidPlatformNameAsync(name, cancelToken);

        await using LocalDbContext context = LocalDbContextFactory.CreateReadOnlyContext();

        return await context.Platforms
            .FirstOrDefaultAsync(p => p.Name.ToLower() == validName.ToLower(),
                cancelToken ?? CancellationToken.None);
    }

    /// <summary>
    /// Gets a platform by name with its alternate names eagerly loaded.
    /// </summary>
    /// <param name="name">Platform name to search for (may be normalized to a valid platform name).</param>
    /// <param name="cancelToken">Optional cancellation token.</param>
    /// <returns>
    /// The <see cref="DbPlatform"/> matching the name, or <c>null</c> if not found.
    /// </returns>
    public static async Task<DbPlatform?> GetPlatformByNameWithAlternateNamesAsync(string name, CancellationToken? cancelToken = null)
    {
        var validName = await GetValidPlatformNameAsync(name, cancelToken);

        await using LocalDbContext context = LocalDbContextFactory.CreateReadOnlyContext();

        // This is the same lookup as GetPlatformByNameAsync, with PlatformAlternateNames eagerly
        // loaded.
        return await context.Platforms
            .Include(p => p.PlatformAlternateNames)
            .FirstOrDefaultAsync(
                p => p.Name.ToLower() == validName.ToLower(),
                cancelToken ?? CancellationToken.None);
    }

    /// <summary>
    /// Gets the recommended emulator for a specified platform name.
    /// </summary>
    /// <param name="platform">Platform name to search for.</param>
    /// <param name="cancelToken">Optional cancellation token.</param>
    /// <returns>
    /// The recommended <see cref="DbEmulator"/> for the platform, or <c>null</c> if none was found.
    /// </returns>
    public static async Task<DbEmulator?> GetRecommendedEmulatorForPlatformAsync(string platform, CancellationToken? cancelToken = null)
    {
        // One context is shared with the name lookup, so both queries run on it and it is disposed
        // once at the end.
        await using var db = LocalDbContextFactory.CreateReadOnlyContext();

        // Passing db makes the helper borrow this context instead of opening and disposing its
        // own.
        string? emulatorName = (await GetRecommendedEmulatorNameForPlatformAsync(platform, db, cancelToken));
        if (emulatorName == null)
        { 
            return null;
        }

        return await db.Emulators
            .FirstOrDefaultAsync(
                e => e.Name == emulatorName,
                cancelToken ?? CancellationToken.None);
    }

    /// <summary>
    /// Gets the recommended emulator name for a specified platform name.
    /// </summary>
    /// <param name="platform">Platform name to search for.</param>
    /// <param name="context">Optional active database context. If null, a new read-only context is created.</param>
    /// <param name="cancelToken">Optional cancellation token.</param>
    /// <returns>
    /// The recommended emulator name for the platform, or <c>null</c> if none was found.
    /// If <paramref name="context"/> is not provided, this method owns the context and disposes it.
    /// </returns>
    public static async Task<string?> GetRecommendedEmulatorNameForPlatformAsync(string platform, LocalDbContext? context = null, CancellationToken? cancelToken = null)
    {
        // ownedContext is set only when this method created the context. That is how the finally
        // block knows whether disposing it is this method's job.
        LocalDbContext? ownedContext = null;

        try
        {
            if (context == null)
            {
                ownedContext = context = LocalDbContextFactory.CreateReadOnlyContext();
            }

            // If several emulators are marked Recommended for the platform, ordering by Emulator
            // makes the choice deterministic: the first name in the database's sort order. The
            // platform is matched exactly as given, with no normalization.
            return await context.EmulatorPlatforms
                .AsNoTracking()
                .Where(ep => ep.Platform == platform && ep.Recommended)
                .OrderBy(ep => ep.Emulator)
                .Select(ep => ep.Emulator)
                .FirstOrDefaultAsync(cancelToken ?? CancellationToken.None);
        }
        finally
        {
            // A borrowed context is left open for its owner.
            if (ownedContext != null)
            {
                await ownedContext.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Maps each Steam app id to the local DatabaseID, for resolving games coming from Steam.
    /// </summary>
    public static async Task<Dictionary<int, int>> GetSteamIdLookup(CancellationToken? cancelToken = null)
    {
        using var context = LocalDbContextFactory.CreateReadOnlyContext();

        // Keyed by Steam app id, valued by game id; games without an app id are skipped.
        var steamAppIds = await context.Games.
            AsNoTracking().
            Where(g => g.SteamAppId != null).
            Select(g => new { SteamAppId = g.SteamAppId!.Value, g.DatabaseID }).
            ToListAsync(cancelToken ?? System.Threading.CancellationToken.None);

        // ToDictionary throws if the same app id appears twice.
        return steamAppIds.
            ToDictionary(g => g.SteamAppId, g => g.DatabaseID);
    }
}
