/*
 * Narrows a partial title search either to one platform's games or to all games, and can drop
 * games that have a Steam app id. It then hands SearchPartialInternal a games query and an
 * alternate-names query cut down to the same games. The platform name is passed through
 * GetPlatformScrapeValueFunc and then GetValidPlatformNameAsync. A blank platform, or one that
 * fails validation, falls through to the all-platform search. Each path opens its own read-only
 * context, so LocalDbContextFactory.Initialize must have run first.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Unbroken.ValtaLor.LocalDb.DbModels;
using Unbroken.ValtaLor.LocalDb.Models;

namespace Unbroken.ValtaLor.LocalDb
{
    public static partial class GamesDb
    {
        public static async Task<List<DbSearchResult>> SearchPartialAsync(string platform, bool disregardSteam, string query, CancellationToken? cancelToken,
            string? applicationPath, bool searchAllPlatforms, IEnumerable<int>? idsToIgnore, int resultLimit, int candidateLimit)
        {
            // A null token becomes None so the search always gets a non-nullable token, while the
            // validation call still receives the original nullable one.
            CancellationToken cancellationToken = cancelToken ?? CancellationToken.None;

            if (!searchAllPlatforms && !string.IsNullOrWhiteSpace(platform))
            {
                platform = GetPlatformScrapeValueFunc(platform);
                platform = await GetValidPlatformNameAsync(platform, cancelToken).ConfigureAwait(false);

                // When validation leaves the name blank, nothing returns here, so the search runs
                // over every platform instead of giving an empty result.
                if (!string.IsNullOrWhiteSpace(platform))
                {
                    // Both queries are deferred and only run inside SearchPartialInternal, so the
                    // context must stay open until that awaited call returns.
                    await using var db = LocalDbContextFactory.CreateReadOnlyContext();
                    var platformGamesQuery = db.Games
                        .AsNoTracking()
                        .Where(g => g.Platform == platform && (!disregardSteam || g.SteamAppId == null));
                    // The subquery limits alternate names to games that pass both the platform
                    // rule and the Steam rule.
                    var platformAlternateNameQuery = db.GameAlternateNames
                        .AsNoTracking()
                        .Where(a => platformGamesQuery.Any(g => g.DatabaseID == a.DatabaseID));

                    return await SearchPartialInternal(platformGamesQuery, platformAlternateNameQuery, query, applicationPath, cancellationToken,
                        idsToIgnore, resultLimit, candidateLimit).ConfigureAwait(false);
                }
            }

            await using (var db = LocalDbContextFactory.CreateReadOnlyContext())
            {
                var filteredGamesQuery = db.Games
                    .AsNoTracking()
                    .Where(g => !disregardSteam || g.SteamAppId == null);
                // Alternate names are filtered through the same games query, so the Steam rule
                // applies to them too.
                var filteredAlternateNameQuery = db.GameAlternateNames
                    .AsNoTracking()
                    .Where(a => filteredGamesQuery.Any(g => g.DatabaseID == a.DatabaseID));

                return await SearchPartialInternal(filteredGamesQuery, filteredAlternateNameQuery, query, applicationPath, cancellationToken,
                    idsToIgnore, resultLimit, candidateLimit).ConfigureAwait(false);
            }
        }
    }
}
