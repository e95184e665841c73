/*
 * Finds games matching a search term, first among one platform's games and then, if allowed, among
 * all games. The platform name is first converted by GetPlatformScrapeValueFunc and then checked
 * by GetValidPlatformNameAsync. A valid name leads to a read-only search of that platform's games
 * and their alternate names through SearchGroupedInternal. If that search finds nothing, or the
 * platform is null or invalid, the same search runs over every game unless other platforms are
 * excluded.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Linq;
using System.Threading.Tasks;
using Unbroken.ValtaLor.LocalDb.DbModels;
using Unbroken.ValtaLor.LocalDb.Models;
using System.Threading;

namespace Unbroken.ValtaLor.LocalDb
{
    public static partial class GamesDb
    {
        public static async Task<DbSearchResults> GetGamesByPlatformNameLimitedSearchTermAsync(
            string platform,
            string query,
            bool disregardSteam,
            string applicationPath,
            CancellationToken? cancelToken,
            bool includeOtherPlatforms = true)
        {
            // A null platform always allows the all-games search, so a null platform with
            // includeOtherPlatforms false still returns results rather than an empty set.
            includeOtherPlatforms = includeOtherPlatforms || platform == null;

            if (platform != null)
            {
                platform = GetPlatformScrapeValueFunc(platform);
                platform = await GetValidPlatformNameAsync(platform, cancelToken);

                // An empty or whitespace name after validation skips the platform search and goes
                // to the fallback.
                if (!string.IsNullOrWhiteSpace(platform))
                {
                    await using var context = LocalDbContextFactory.CreateReadOnlyContext();

                    var platformGamesQuery = context.Games
                        .AsNoTracking()
                        .Where(g =>
                            g.Platform == platform &&
                            (!disregardSteam || g.SteamAppId.HasValue == false));

                    // Alternate names are kept only for games that pass the platform and Steam
                    // filters.
                    var alternateNamesQuery = context.GameAlternateNames
                        .AsNoTracking()
                        .Where(a => platformGamesQuery.Any(g => g.DatabaseID == a.DatabaseID));

                    var platformSearchResults = await SearchGroupedInternal(
                        platformGamesQuery,
                        alternateNamesQuery,
                        query,
                        applicationPath,
                        cancelToken ?? CancellationToken.None);

                    // Platform results are returned if they have any match, or even when empty if
                    // other platforms are excluded.
                    if (platformSearchResults.ExactMatches.Count > 0 ||
                        platformSearchResults.PartialMatches.Count > 0 ||
                        !includeOtherPlatforms)
                        return platformSearchResults;
                }
            }

            // Reached with includeOtherPlatforms false only when the platform failed validation.
            if (!includeOtherPlatforms)
                return new DbSearchResults(Array.Empty<DbSearchResult>(), Array.Empty<DbSearchResult>());

            // A new context is needed because the platform context is disposed when its block
            // ends.
            await using var fallbackContext = LocalDbContextFactory.CreateReadOnlyContext();

            var fallbackGamesQuery = fallbackContext.Games
                .AsNoTracking()
                .Where(g => !disregardSteam || g.SteamAppId.HasValue == false);

            // Alternate names are limited to games that pass the Steam filter.
            var fallbackAlternateNamesQuery = fallbackContext.GameAlternateNames
                .AsNoTracking()
                .Where(a => fallbackGamesQuery.Any(g => g.DatabaseID == a.DatabaseID));

            return await SearchGroupedInternal(
                fallbackGamesQuery,
                fallbackAlternateNamesQuery,
                query,
                applicationPath,
                cancelToken ?? CancellationToken.None);
        }
    }
}
