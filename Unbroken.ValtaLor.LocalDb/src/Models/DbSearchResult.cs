/*
 * Wraps one game found by a search, either loaded from the local database by ID or passed in
 * directly, and supplies its alternate names. The names come, in order, from a list given to a
 * constructor or SetAlternateNames, from the game's own AlternateNames, or from a read-only query.
 * The first value found is cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Unbroken.ValtaLor.LocalDb.DbModels;

namespace Unbroken.ValtaLor.LocalDb.Models;

public class DbSearchResult
{
    /// <summary>
    /// Disposes the context only if it opened the context itself, so a caller's context stays open.
    /// Game is null when no row has the ID.
    /// </summary>
    internal DbSearchResult(int databaseId, LocalDbContext? context = null)
    {
        var ownContext = context is null;
        context ??= LocalDbContextFactory.CreateReadOnlyContext();
        try
        {
            Game = context.Games.FirstOrDefault(g => g.DatabaseID == databaseId);
        }
        finally
        {
            if (ownContext)
                context.Dispose();
        }
    }

    internal DbSearchResult(DbGame game)
    {
        Game = game;
    }

    /// <summary>
    /// hasMatchingGame tells whether the game passed the search's matching rules.
    /// </summary>
    internal DbSearchResult(DbGame game, bool hasMatchingGame)
    {
        Game = game;
        HasMatchingGame = hasMatchingGame;
    }

    internal DbSearchResult(DbGame game, IReadOnlyCollection<DbAlternateName> alternateNames)
    {
        Game = game;
        // A null list is stored as empty, so the getter never queries.
        altNames = alternateNames?.ToArray() ?? [];
    }

    /// <summary>
    /// Lazy loaded on first access. Caches the result.
    /// </summary>
    public IReadOnlyCollection<DbAlternateName> AlternateNames
    {
        get
        {
            // Reads the volatile field once, so a cached array returns without taking the lock.
            var value = altNames;
            if (value is not null)
                return value;

            lock (locker)
            {
                // Checked again under the lock, because another thread may have filled it while
                // this one waited.
                if (altNames is not null)
                    return altNames;

                if (Game?.AlternateNames is not null)
                {
                    altNames = Game.AlternateNames.ToArray();
                    return altNames;
                }

                // The context is opened even when Game is null, in which case the result is an
                // empty array.
                using var context = LocalDbContextFactory.CreateReadOnlyContext();
                altNames = Game is null
                    ? Array.Empty<DbAlternateName>()
                    : context.GameAlternateNames
                        .Where(m => m.DatabaseID == Game.DatabaseID)
                        .ToArray();

                return altNames;
            }
        }
    }

    public DbGame? Game { get; }

    public bool HasMatchingGame { get; }

    /// <summary>
    /// A game is present and it passed the search's matching rules.
    /// </summary>
    public bool HasMatchingGameDetails => HasMatchingGame && Game is not null;

    internal void SetAlternateNames(IReadOnlyCollection<DbAlternateName>? alternateNames)
    {
        // Overwrites any cached value, so the getter stops consulting Game or the database.
        altNames = alternateNames?.ToArray() ?? [];
    }

    // Volatile for lazy value-cached fields
    volatile DbAlternateName[]? altNames;

    private readonly Lock locker = new Lock();
}
