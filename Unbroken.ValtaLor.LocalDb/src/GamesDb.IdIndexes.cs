/*
 * Builds in-memory lookups from the local games database: three methods group game IDs by
 * platform, publisher or ESRB value, and one loads whole games for a list of IDs. Each method
 * opens its own read-only context, runs its query, and disposes the context in a finally block.
 * Any exception is held until disposal has finished and is then rethrown with its original stack
 * trace. Calls share no state, and each call returns a new dictionary.
 */
using System.Runtime.ExceptionServices;
using Microsoft.EntityFrameworkCore;
using Unbroken.ValtaLor.LocalDb.DbModels;
using Unbroken.ValtaLor.LocalDb.Models;

namespace Unbroken.ValtaLor.LocalDb;

public static partial class GamesDb
{
	public static async Task<Dictionary<string, HashSet<int>>> BuildPlatformToGameIdsAsync
	(
		CancellationToken? cancelToken = null
	)
	{
		LocalDbContext? ctx = null;
		// The caught exception is parked here so the rethrow can happen after the context has been
		// disposed.
		object? err = null;

		var result = new Dictionary<string, HashSet<int>>();

		try
		{
			ctx = LocalDbContextFactory.CreateReadOnlyContext();

			// Only empty platform strings are filtered here, while the publisher and ESRB queries
			// exclude null as well.
			var raw = await ctx.Games
				.Where(g => g.Platform != string.Empty)
				.Select(g => new KeyValuePair<string, int>(g.Platform, g.DatabaseID))
				.ToListAsync(cancelToken ?? CancellationToken.None);

			foreach ((string platName, var id) in raw)
			{
				// TryAdd creates a set only the first time a key appears, and the HashSet drops
				// repeated IDs. For example, rows (PC,1), (PC,2) and (PC,1) give {PC: {1, 2}}.
				result.TryAdd(platName, []);
				result[platName].Add(id);
			}
		}
		catch (Exception ex)
		{
			err = ex;
		}
		finally
		{
			if (ctx is not null)
				await ctx.DisposeAsync();
		}

		// ExceptionDispatchInfo keeps the original stack trace, so a cancellation or query error
		// reaches the caller unchanged.
		if (err is Exception ex1)
			ExceptionDispatchInfo.Capture(ex1).Throw();

		return result;
	}

	public static async Task<Dictionary<string, HashSet<int>>> BuildPublisherToGameIdsAsync
	(
		CancellationToken? cancelToken = null
	)
	{
		LocalDbContext? ctx = null;
		object? err = null;
		var result = new Dictionary<string, HashSet<int>>();

		try
		{
			ctx = LocalDbContextFactory.CreateReadOnlyContext();
			var raw = await ctx.Games.Where(g => g.Publisher != null && g.Publisher != string.Empty).Select(g => new KeyValuePair<string, int>(g.Publisher, g.DatabaseID)).ToListAsync(cancelToken ?? CancellationToken.None);
			foreach ((string publisherName, var value) in raw)
			{
				result.TryAdd(publisherName, []);
				result[publisherName].Add(value);
			}
		}
		catch (Exception ex)
		{
			err = ex;
		}
		finally
		{
			if (ctx is not null)
				await ctx.DisposeAsync();
		}

		if (err is Exception ex1)
			ExceptionDispatchInfo.Capture(ex1).Throw();

		return result;
	}

	public static async Task<Dictionary<string, HashSet<int>>> BuildEsrbToGameIdsAsync
	(
		CancellationToken? cancelToken = null
	)
	{
		LocalDbContext? ctx = null;
		object? err = null;
		var result = new Dictionary<string, HashSet<int>>();

		try
		{
			ctx = LocalDbContextFactory.CreateReadOnlyContext();
			var raw = await ctx.Games.Where(g => g.ESRB != null && g.ESRB != string.Empty).Select(g => new KeyValuePair<string, int>(g.ESRB, g.DatabaseID)).ToListAsync(cancelToken ?? CancellationToken.None);
			foreach ((string esrbName, var value) in raw)
			{
				result.TryAdd(esrbName, []);
				result[esrbName].Add(value);
			}
		}
		catch (Exception ex)
		{
			err = ex;
		}
		finally
		{
			if (ctx is not null)
				await ctx.DisposeAsync();
		}

		if (err is Exception ex1)
			ExceptionDispatchInfo.Capture(ex1).Throw();

		return result;
	}

	/// <summary>
	/// Retrieve a <see cref="Dictionary{TKey,TValue}">Dictionary</see> of <see cref="DbSearchResult">items</see>,
	/// using a <see cref="List{T}">List</see> of <see cref="int">IDs</see>.
	/// </summary>
	public static async Task<Dictionary<int, DbSearchResult>> GetDictionaryByIDAsync
	(
		List<int> ids,
		bool includeAlternateNames = true,
		CancellationToken? cancelToken = null
	)
	{
		LocalDbContext? ctx = null;
		IQueryable<DbGame> qry;
		var result = new Dictionary<int, DbSearchResult>();

		object? err = null;
		var ct = cancelToken ?? CancellationToken.None;

		try
		{
			ctx = LocalDbContextFactory.CreateReadOnlyContext();
			qry = includeAlternateNames ? ctx.Games.Include(g => g.AlternateNames) : ctx.Games;
			// Querying in chunks of 100 keeps each Contains list small. For example, 250 IDs run
			// as three queries of 100, 100 and 50. IDs that match no game are simply absent from
			// the result.
			foreach (var subIds in ids.Chunk(100))
			{
				var list = await qry
					.Where(g => subIds.Contains(g.DatabaseID))
					.ToListAsync(ct);

				foreach (var game in list)
				{
					// If the same ID appears in two chunks, TryAdd keeps the first entry.
					result.TryAdd(game.DatabaseID, new DbSearchResult(game, game.AlternateNames!));
				}
			}
		}
		catch (Exception ex)
		{
			err = ex;
		}
		finally
		{
			if (ctx is not null)
				await ctx.DisposeAsync();
		}

		if (err is Exception ex1)
			ExceptionDispatchInfo.Capture(ex1).Throw();

		return result;
	}
}
