/*
 * Runs read-only lookups against the local games database. Each method creates its own read-only
 * context from LocalDbContextFactory, runs one query (or one per chunk of ids), and disposes the
 * context in a finally block, so it is released even when the query throws or is cancelled. Three
 * methods group game ids into sets keyed by max players, genre text or developer; two fetch
 * per-game values for a caller's id list; two list the emulators for a platform. A null token
 * falls back to CancellationToken.None.
 */
using Microsoft.EntityFrameworkCore;
using Unbroken.ValtaLor.LocalDb.DbModels;
using Unbroken.ValtaLor.LocalDb.Models;

namespace Unbroken.ValtaLor.LocalDb;

public static partial class GamesDb
{
    public static async Task<Dictionary<int, HashSet<int>>> GetIdsByMaxPlayers(CancellationToken? cancelToken = null)
    {
        LocalDbContext ctx = LocalDbContextFactory.CreateReadOnlyContext();

        try
        {
            // Games whose MaxPlayers is null or not positive are dropped here, so MaxPlayers.Value
            // in the projection never meets null.
            List<KeyValuePair<int, int>> processed = await ctx.Games.Where(g => g.MaxPlayers != null && g.MaxPlayers > 0)
                .Select(g => new KeyValuePair<int, int>(g.MaxPlayers.Value, g.DatabaseID)).ToListAsync(cancelToken ?? CancellationToken.None);

            var result = new Dictionary<int, HashSet<int>>();

            foreach ((int maxPlayers, int id) in processed)
            {
                // TryAdd keeps an existing set, so ids gather under one key: rows (4,10), (4,12),
                // (2,10) give {4: {10, 12}, 2: {10}}.
                result.TryAdd(maxPlayers, new HashSet<int>());
                result[maxPlayers].Add(id);
            }

            return result;
        }
        finally
        {
            await ctx.DisposeAsync();
        }
    }

    public static async Task<Dictionary<string, HashSet<int>>> GetIdsByGenreName(CancellationToken? cancelToken = null)
    {
        LocalDbContext ctx = LocalDbContextFactory.CreateReadOnlyContext();

        try
        {
            // The whole Genres string is the key and is not split. The Trim only applies to the
            // filter, so " RPG" and "RPG" become separate keys.
            List<KeyValuePair<string, int>> processed = await ctx.Games.Where(g => g.Genres.Trim() != string.Empty)
                .Select(g => new KeyValuePair<string, int>(g.Genres, g.DatabaseID)).ToListAsync(cancelToken ?? CancellationToken.None);

            var result = new Dictionary<string, HashSet<int>>();

            foreach ((string? name, int id) in processed)
            {
                result.TryAdd(name, new HashSet<int>());
                result[name].Add(id);
            }

            return result;
        }
        finally
        {
            await ctx.DisposeAsync();
        }
    }

    public static async Task<Dictionary<string, HashSet<int>>> GetIdsByProducerName(CancellationToken? cancelToken = null)
    {
        LocalDbContext ctx = LocalDbContextFactory.CreateReadOnlyContext();

        try
        {
            // Only empty developer names are excluded; a whitespace-only name still becomes a key,
            // unlike the trimmed check on genres.
            List<KeyValuePair<string, int>> processed = await ctx.Games.Where(g => g.Developer != null && g.Developer != string.Empty)
                .Select(g => new KeyValuePair<string, int>(g.Developer, g.DatabaseID)).ToListAsync(cancelToken ?? CancellationToken.None);

            var result = new Dictionary<string, HashSet<int>>();

            // The same developer string from many games maps to one set, and a repeated id is
            // stored once by the HashSet.
            foreach ((string? name, int id) in processed)
            {
                result.TryAdd(name, new HashSet<int>());
                result[name].Add(id);
            }

            return result;
        }
        finally
        {
            await ctx.DisposeAsync();
        }
    }

    public static async Task<Dictionary<int, (float? CommunityRating, int CommunityRatingCount)>> GetCommunityRatingAndCommunityDeviceRatingByGameIdsAsync(
        List<int> ids, CancellationToken? cancelToken = null)
    {
        LocalDbContext ctx = LocalDbContextFactory.CreateReadOnlyContext();

        try
        {
            var result = new Dictionary<int, (float? CommunityRating, int CommunityRatingCount)>();
            CancellationToken token = cancelToken ?? CancellationToken.None;

            // Ids are queried in blocks of 20000 to bound the Contains list in each query. For
            // example, 45000 ids run three queries of 20000, 20000 and 5000. Ids with no matching
            // game get no entry.
            foreach (var idChunk in ids.Chunk(20000))
            {
                var processed = await ctx.Games.Where(g => idChunk.Contains(g.DatabaseID))
                    .Select(g => new { g.DatabaseID, g.CommunityRating, g.CommunityRatingCount })
                    .ToListAsync(token);

                foreach (var p in processed)
                {
                    // Plain assignment means a duplicate id in the input just rewrites the same
                    // entry.
                    result[p.DatabaseID] = (p.CommunityRating, p.CommunityRatingCount);
                }
            }

            return result;
        }
        finally
        {
            await ctx.DisposeAsync();
        }
    }

    /// <summary>
    /// The value type is nullable, but only games that were found are stored. A missing id is
    /// absent from the dictionary rather than mapped to null.
    /// </summary>
    public static async Task<Dictionary<int, DbGame?>> GetGameDataByGameIds(IEnumerable<int> ids, CancellationToken? cancelToken = null)
    {
        LocalDbContext ctx = LocalDbContextFactory.CreateReadOnlyContext();

        try
        {
            var result = new Dictionary<int, DbGame?>();
            CancellationToken token = cancelToken ?? CancellationToken.None;

            // Uses the same 20000-id chunking as the rating lookup, and loads full game rows
            // instead of a projection.
            foreach (var idChunk in ids.Chunk(20000))
            {
                var gameList = await ctx.Games.Where(g => idChunk.Contains(g.DatabaseID)).ToListAsync(token);

                foreach (var game in gameList)
                {
                    result[game.DatabaseID] = game;
                }
            }

            return result;
        }
        finally
        {
            await ctx.DisposeAsync();
        }
    }

    public static async Task<IReadOnlyCollection<DbEmulator>> GetEmulatorsByPlatformName(string name, CancellationToken? cancelToken = null)
    {
        LocalDbContext ctx = LocalDbContextFactory.CreateReadOnlyContext();

        try
        {
            // Sorting on a 0/1 key puts the emulator whose Name is exactly "BIZHAWK" first; the
            // order among the rest is left to the database.
            return await ctx.Emulators.Where(a => a.Platforms.Any(p => p.Platform == name))
                .OrderByDescending(a => a.Name == "BIZHAWK" ? 1 : 0)
                .ToListAsync(cancelToken ?? CancellationToken.None);
        }
        finally
        {
            await ctx.DisposeAsync();
        }
    }

    /// <summary>
    /// Skips emulators whose Name is exactly "steam" or "Steam"; other casings still match.
    /// Ordering is the same as in GetEmulatorsByPlatformName.
    /// </summary>
    public static async Task<IReadOnlyCollection<DbEmulator>> GetEmulatorsByPlatformNameDisregardSteam(string name, CancellationToken? cancelToken = null)
    {
        LocalDbContext ctx = LocalDbContextFactory.CreateReadOnlyContext();

        try
        {
            return await ctx.Emulators.Where(a => a.Name != "steam" && a.Name != "Steam" && a.Platforms.Any(p => p.Platform == name))
                .OrderByDescending(a => a.Name == "BIZHAWK" ? 1 : 0)
                .ToListAsync(cancelToken ?? CancellationToken.None);
        }
        finally
        {
            await ctx.DisposeAsync();
        }
    }
}
