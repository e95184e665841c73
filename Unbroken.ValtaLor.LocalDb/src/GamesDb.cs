/*
 * Matches DOS game folders and startup files against the game rows of a local read-only database,
 * and reads the full lists of game ids and platforms. Every method opens its own read-only context
 * with `await using`, so nothing is shared between calls and the context is disposed even on an
 * early return. Both DOS lookups work as ordered cascades of passes: each pass tries a stricter or
 * looser title comparison, and the first hit returns. Titles are compared through
 * `LocalDbHelpers.GetTitleForComparingFunc`, sometimes after `GetTitleFromPathFunc`. When every
 * pass misses, the lookup returns null.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Unbroken.ValtaLor.LocalDb.DbModels;
using Unbroken.ValtaLor.LocalDb.Models;

namespace Unbroken.ValtaLor.LocalDb;
public static partial class GamesDb
{
    private const int SqliteVariableChunkSize = 30000;

    #region Public API

    /// <summary>
    /// Runs two passes over the `.bat`, `.exe` and `.com` files under `folderPath`. A game matches
    /// only when its startup file equals the executable's name and its compared name equals a title
    /// taken from the folder name. The first pass uses the title from `GetTitleFromPathFunc`; the
    /// second uses the raw folder name. The result carries the game and the full path of the
    /// matching executable. `Directory.GetFiles` throws if the folder does not exist, and that
    /// exception reaches the caller.
    /// </summary>
    public static async Task<DbDosSearchResult?> FindDosGameByFolderPathAsync(string folderPath, CancellationToken? cancelToken = null)
    {
        // The folder's last path segment goes through `GetTitleFromPathFunc` with `true`, then
        // into comparison form; only the first pass uses it.
        var title = LocalDbHelpers.GetTitleForComparingFunc(LocalDbHelpers.GetTitleFromPathFunc(Path.GetFileName(folderPath), true));
        // The raw folder name in comparison form, without `GetTitleFromPathFunc`; only the second
        // pass uses it.
        var containsTitle = LocalDbHelpers.GetTitleForComparingFunc(Path.GetFileName(folderPath));

        // Executables are collected in the order .bat, .exe, .com, searching all subfolders.
        // Because each pass returns on its first hit, a .bat file wins over an .exe or .com file
        // that matches the same game. Extensions match in any case, as on Windows.
        var options = new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive, RecurseSubdirectories = true };
        // Within one extension the order follows `Directory.GetFiles`, which does not guarantee
        // any order, so between two files of the same extension the winner is not fixed.
        var filePaths = new List<string>(Directory.GetFiles(folderPath, "*.bat", options));
        filePaths.AddRange(Directory.GetFiles(folderPath, "*.exe", options));
        filePaths.AddRange(Directory.GetFiles(folderPath, "*.com", options));

        // A single context serves every per-file query below; it is disposed when the method
        // returns, including on the early returns.
        await using var db = LocalDbContextFactory.CreateReadOnlyContext();

        // Start with exact matches.
        foreach (var filePath in filePaths)
        {
            // Upper-casing does not change the result, because the query lowers both sides before
            // comparing.
            var file = Path.GetFileName(filePath).ToUpperInvariant();
            // Sends one database query per executable; `file.ToLower()` goes into the query as a
            // value, while `g.StartupFile.ToLower()` is compared inside the query.
            var dosGames = await db.Games.Where(g => g.DOS == true
                    && g.StartupFile != null
                    && g.StartupFile.ToLower() == file.ToLower())
                .ToListAsync(cancelToken ?? CancellationToken.None);
            foreach (var g in dosGames)
            {
                // A startup-file hit alone is not enough; the title must also match, and the first
                // such game in query order wins.
                if (title.Equals(LocalDbHelpers.GetTitleForComparingFunc(g.Name), StringComparison.OrdinalIgnoreCase))
                {
                    return new DbDosSearchResult(g, filePath);
                }
            }
        }

        // When the raw folder name's comparison form has four or fewer characters, the second pass
        // is skipped entirely, so such folders can only match through the first pass.
        if (containsTitle.Length > 4)
        {
            foreach (var filePath in filePaths)
            {
                var file = Path.GetFileName(filePath).ToUpperInvariant();
                // Repeats the first pass's query exactly; only the title used for comparison
                // differs.
                var dosGames = await db.Games.Where(g => g.DOS == true
                        && g.StartupFile != null
                        && g.StartupFile.ToLower() == file.ToLower())
                    .ToListAsync(cancelToken ?? CancellationToken.None);
                foreach (var g in dosGames)
                {
                    if (containsTitle.Equals(LocalDbHelpers.GetTitleForComparingFunc(g.Name), StringComparison.OrdinalIgnoreCase))
                    {
                        return new DbDosSearchResult(g, filePath);
                    }
                }
            }
        }
        // Also reached when the folder holds no `.bat`, `.exe` or `.com` file, because both loops
        // then run zero times.
        return null;
    }


    /// <summary>
    /// Finds a game for a startup file name and up to three candidate titles, returning the game
    /// and the number (1, 2 or 3) of the title that matched. Passes run from strict to loose, and
    /// each pass walks games in order and tries title1, title2, then title3 for each game. So an
    /// earlier game matching title3 beats a later game matching title1. Null or empty titles are
    /// skipped; with all three empty, every pass finds nothing and the method returns null.
    /// </summary>
    public static async Task<DbDosSearchResult?> FindDosGameByStartupFileNameAndPossibleTitlesAsync(string startupFileName, string? title1, string? title2, string? title3, CancellationToken? cancelToken = null)
    {
        // Strips any directory, so callers may pass a full path; the case makes no difference,
        // because every comparison below ignores case.
        startupFileName = Path.GetFileName(startupFileName).ToUpperInvariant();
        var dosGames = new List<DbGame>();

        await using var db = LocalDbContextFactory.CreateReadOnlyContext();

        // Start with exact matches.
        var all = await db.Games.Where(g => g.DOS == true).ToListAsync(cancelToken ?? CancellationToken.None);
        foreach (var game in all)
        {
            // Each row is added before the startup-file check, so if this loop finishes,
            // `dosGames` holds every DOS row, including rows whose startup file differs or is
            // null.
            dosGames.Add(game);

            // `!= true` skips games whose `StartupFile` is null as well as those with a different
            // name.
            if (game.StartupFile?.Equals(startupFileName, StringComparison.OrdinalIgnoreCase) != true) continue;

            if (!string.IsNullOrEmpty(title1))
            {
                // Pass 1: the startup file matches and the title, after `GetTitleFromPathFunc`
                // with `false`, equals the game's compared name; a null `Name` compares as an
                // empty string.
                if (LocalDbHelpers.GetTitleForComparingFunc(LocalDbHelpers.GetTitleFromPathFunc(title1, false)).Equals(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.OrdinalIgnoreCase))
                {
                    return new DbDosSearchResult(game, 1);
                }
            }
            if (!string.IsNullOrEmpty(title2))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(LocalDbHelpers.GetTitleFromPathFunc(title2, false)).Equals(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.OrdinalIgnoreCase))
                {
                    return new DbDosSearchResult(game, 2);
                }
            }
            if (!string.IsNullOrEmpty(title3))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(LocalDbHelpers.GetTitleFromPathFunc(title3, false)).Equals(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.OrdinalIgnoreCase))
                {
                    return new DbDosSearchResult(game, 3);
                }
            }
        }

        // Search for exact match within this platform.
        foreach (var game in dosGames.Where(g => g.StartupFile?.Equals(startupFileName, StringComparison.OrdinalIgnoreCase) ?? false))
        {
            if (!string.IsNullOrEmpty(title1))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(title1).Equals(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.OrdinalIgnoreCase))
                {
                    return new DbDosSearchResult(game, 1);
                }
            }
            if (!string.IsNullOrEmpty(title2))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(title2).Equals(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.OrdinalIgnoreCase))
                {
                    return new DbDosSearchResult(game, 2);
                }
            }
            if (!string.IsNullOrEmpty(title3))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(title3).Equals(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.OrdinalIgnoreCase))
                {
                    return new DbDosSearchResult(game, 3);
                }
            }
        }

        // Contains match within the platform.
        foreach (var game in dosGames.Where(g => g.StartupFile?.Equals(startupFileName, StringComparison.OrdinalIgnoreCase) ?? false))
        {
            if (!string.IsNullOrEmpty(title1))
            {
                // Containment here ignores case with invariant-culture rules, while the equality
                // passes use ordinal rules.
                if (LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? "").Length > 4 &&
                    LocalDbHelpers.GetTitleForComparingFunc(title1).Contains(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.InvariantCultureIgnoreCase))
                {
                    return new DbDosSearchResult(game, 1);
                }
            }
            if (!string.IsNullOrEmpty(title2))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? "").Length > 4 &&
                    LocalDbHelpers.GetTitleForComparingFunc(title2).Contains(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.InvariantCultureIgnoreCase))
                {
                    return new DbDosSearchResult(game, 2);
                }
            }
            if (!string.IsNullOrEmpty(title3))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? "").Length > 4 &&
                    LocalDbHelpers.GetTitleForComparingFunc(title3).Contains(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.InvariantCultureIgnoreCase))
                {
                    return new DbDosSearchResult(game, 3);
                }
            }
        }

        // Search by path
        // Is equality
        foreach (var game in dosGames)
        {
            if (!string.IsNullOrEmpty(title1))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(LocalDbHelpers.GetTitleFromPathFunc(title1, false)).Equals(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.OrdinalIgnoreCase))
                {
                    return new DbDosSearchResult(game, 1);
                }
            }
            if (!string.IsNullOrEmpty(title2))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(LocalDbHelpers.GetTitleFromPathFunc(title2, false)).Equals(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.OrdinalIgnoreCase))
                {
                    return new DbDosSearchResult(game, 2);
                }
            }
            if (!string.IsNullOrEmpty(title3))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(LocalDbHelpers.GetTitleFromPathFunc(title3, false)).Equals(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.OrdinalIgnoreCase))
                {
                    return new DbDosSearchResult(game, 3);
                }
            }
        }
        // Equality by title
        foreach (var game in dosGames)
        {
            if (!string.IsNullOrEmpty(title1))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(title1).Equals(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.OrdinalIgnoreCase))
                {
                    return new DbDosSearchResult(game, 1);
                }
            }
            if (!string.IsNullOrEmpty(title2))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(title2).Equals(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.OrdinalIgnoreCase))
                {
                    return new DbDosSearchResult(game, 2);
                }
            }
            if (!string.IsNullOrEmpty(title3))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(title3).Equals(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.OrdinalIgnoreCase))
                {
                    return new DbDosSearchResult(game, 3);
                }
            }
        }
        // Contains match
        foreach (var game in dosGames)
        {
            if (!string.IsNullOrEmpty(title1))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? "").Length > 4 &&
                    LocalDbHelpers.GetTitleForComparingFunc(title1).Contains(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.InvariantCultureIgnoreCase))
                {
                    return new DbDosSearchResult(game, 1);
                }
            }
            if (!string.IsNullOrEmpty(title2))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? "").Length > 4 &&
                    LocalDbHelpers.GetTitleForComparingFunc(title2).Contains(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.InvariantCultureIgnoreCase))
                {
                    return new DbDosSearchResult(game, 2);
                }
            }
            if (!string.IsNullOrEmpty(title3))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? "").Length > 4 &&
                    LocalDbHelpers.GetTitleForComparingFunc(title3).Contains(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.InvariantCultureIgnoreCase))
                {
                    return new DbDosSearchResult(game, 3);
                }
            }
        }

        // Clear the list so we look for DOS games on ALL systems.
        dosGames.Clear();

        // Find DOS games on Windows.
        var windows = await db.Games.Where(g => g.Platform == "Windows").ToListAsync(cancelToken ?? CancellationToken.None);
        foreach (var game in windows)
        {
            if (!string.IsNullOrEmpty(title1))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(LocalDbHelpers.GetTitleFromPathFunc(title1, false)).Equals(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.OrdinalIgnoreCase))
                {
                    return new DbDosSearchResult(game, 1);
                }
            }
            if (!string.IsNullOrEmpty(title2))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(LocalDbHelpers.GetTitleFromPathFunc(title2, false)).Equals(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.OrdinalIgnoreCase))
                {
                    return new DbDosSearchResult(game, 2);
                }
            }
            if (!string.IsNullOrEmpty(title3))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(LocalDbHelpers.GetTitleFromPathFunc(title3, false)).Equals(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.OrdinalIgnoreCase))
                {
                    return new DbDosSearchResult(game, 3);
                }
            }
        }

        // Find ANY non-Windows games, maybe it's a port?
        var otherGames = await db.Games.Where(g => g.Platform != "Windows").ToListAsync(cancelToken ?? CancellationToken.None);
        foreach (var game in otherGames)
        {
            if (!string.IsNullOrEmpty(title1))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(title1).Equals(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.OrdinalIgnoreCase))
                {
                    return new DbDosSearchResult(game, 1);
                }
            }
            if (!string.IsNullOrEmpty(title2))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(title2).Equals(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.OrdinalIgnoreCase))
                {
                    return new DbDosSearchResult(game, 2);
                }
            }
            if (!string.IsNullOrEmpty(title3))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(title3).Equals(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.OrdinalIgnoreCase))
                {
                    return new DbDosSearchResult(game, 3);
                }
            }
        }

        // Contains match on Windows games.
        var windowsGames = await db.Games.Where(g => g.Platform == "Windows").ToListAsync(cancelToken ?? CancellationToken.None);
        foreach (var game in windowsGames)
        {
            if (!string.IsNullOrEmpty(title1))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? "").Length > 4 &&
                    LocalDbHelpers.GetTitleForComparingFunc(title1).Contains(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.InvariantCultureIgnoreCase))
                {
                    return new DbDosSearchResult(game, 1);
                }
            }
            if (!string.IsNullOrEmpty(title2))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? "").Length > 4 &&
                    LocalDbHelpers.GetTitleForComparingFunc(title2).Contains(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.InvariantCultureIgnoreCase))
                {
                    return new DbDosSearchResult(game, 2);
                }
            }
            if (!string.IsNullOrEmpty(title3))
            {
                if (LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? "").Length > 4 &&
                    LocalDbHelpers.GetTitleForComparingFunc(title3).Contains(LocalDbHelpers.GetTitleForComparingFunc(game.Name ?? ""), StringComparison.InvariantCultureIgnoreCase))
                {
                    return new DbDosSearchResult(game, 3);
                }
            }
        }

        // Reached only when all nine passes miss.
        return null;
    }

    /// <summary>
    /// Collecting into a `HashSet` gives constant-time membership checks, and any duplicate ids
    /// collapse into one entry.
    /// </summary>
    public static async Task<HashSet<int>> GetAllGameIdsAsync(CancellationToken? cancelToken = null)
    {
        await using var context = LocalDbContextFactory.CreateReadOnlyContext();
        return await context.Games.Select(g => g.DatabaseID).ToHashSetAsync(cancelToken ?? CancellationToken.None);
    }

    /// <summary>
    /// There is no `Include`, so this query does not load `PlatformAlternateNames`;
    /// `GetAllPlatformsWithAlternateNamesAsync` loads them.
    /// </summary>
    public static async Task<IReadOnlyCollection<DbPlatform>> GetAllPlatformsAsync(CancellationToken? cancelToken = null)
    {
        await using var context = LocalDbContextFactory.CreateReadOnlyContext();
        return await context.Platforms.ToListAsync(cancelToken ?? CancellationToken.None);
    }

    /// <summary>
    /// `Include` loads each platform's alternate names together with the platforms, so callers need
    /// not query again.
    /// </summary>
    public static async Task<IReadOnlyCollection<DbPlatform>> GetAllPlatformsWithAlternateNamesAsync(CancellationToken? cancelToken = null)
    {
        await using var context = LocalDbContextFactory.CreateReadOnlyContext();
        return await context.Platforms
            .Include(p => p.PlatformAlternateNames)
            .ToListAsync(cancelToken ?? CancellationToken.None);
    }

    /// <summary>
    /// Projects to the `Name` column only, returning names without whole platform rows.
    /// </summary>
    public static async Task<IReadOnlyCollection<string>> GetAllPlatformNamesAsync(CancellationToken? cancelToken = null)
    {
        await using var context = LocalDbContextFactory.CreateReadOnlyContext();
        return await context.Platforms
            .Select(p => p.Name)
            .ToListAsync(cancelToken ?? CancellationToken.None);
    }

    /// <summary>
    /// Builds a lookup list: each platform appears first paired with its own name, then each
    /// alternate-name row adds a (`Name`, `Alternate`) pair. For example, a platform "P" with one
    /// alternate "Q" yields (P, P) and (P, Q), so both the name and the alias lead back to "P".
    /// </summary>
    public static async Task<PlatformNameAltNamePair[]> GetAllPlatformNamesWithAltNamesAsync(CancellationToken? cancelToken = null)
    {
        await using var context = LocalDbContextFactory.CreateReadOnlyContext();
        var retVal = await context.Platforms
            .Select(p => new PlatformNameAltNamePair(p.Name, p.Name))
            .ToListAsync(cancelToken ?? CancellationToken.None);

        // Runs as a second, separate query on the same context, after the first has finished.
        retVal.AddRange(await context.PlatformAlternateNames
            .Select(a => new PlatformNameAltNamePair(a.Name, a.Alternate))
            .ToListAsync(cancelToken ?? CancellationToken.None));


        // Copies the list into an array, with the platform pairs first and the alternate-name
        // pairs after them.
        return retVal.ToArray();
    }

    #endregion

}
