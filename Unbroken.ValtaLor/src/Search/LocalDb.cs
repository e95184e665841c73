extern alias LocalDbLib;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;
using GamesDb = LocalDbLib::Unbroken.ValtaLor.LocalDb.GamesDb;

namespace Unbroken.ValtaLor.Search
{
    /// <summary>
    /// The core's synchronous view of the local games database, the file the start opens,
    /// with the lookups its EF model doesn't map: MAME's game list and the emulators' scripts.
    /// </summary>
    public static class LocalDb
    {
        internal static string DatabaseFile => Path.Combine(NamingHelper.RootFolder, "Metadata", "ValtaLor.Metadata.db");

        /// <summary>
        /// The database's name for a platform name or one of its alternate names; empty when unknown.
        /// </summary>
        public static string GetValidPlatformName(string name)
        {
            return GamesDb.GetValidPlatformNameAsync(name).GetAwaiter().GetResult();
        }

        /// <summary>
        /// A new list of the platform's alternate names; empty when the platform is unknown.
        /// </summary>
        public static List<string> GetPlatformAlternateNames(string platformName)
        {
            var platform = GamesDb.GetPlatformByNameWithAlternateNamesAsync(platformName).GetAwaiter().GetResult();
            return platform?.PlatformAlternateNames?.Select(a => a.Alternate).Where(a => !string.IsNullOrWhiteSpace(a)).ToList() ?? new List<string>();
        }

        /// <summary>
        /// The entry of the ROM the path names (its file name without extension) in MAME's game
        /// list, with the title of the ROM it is a clone of; null when the list has no such ROM.
        /// The result carries no list of clones, so includeClones changes nothing.
        /// </summary>
        public static MameFileResult GetMameFileResult(string applicationPath, bool includeClones)
        {
            return QueryFirst("""
                SELECT "Parent"."Title" FROM "MameFiles" AS "Rom"
                LEFT JOIN "MameFiles" AS "Parent" ON "Parent"."FileName" = "Rom"."CloneOf"
                WHERE "Rom"."FileName" = $value
                """, Path.GetFileNameWithoutExtension(applicationPath),
                reader => new MameFileResult { CloneOf = reader.IsDBNull(0) ? null : reader.GetString(0) });
        }

        /// <summary>
        /// The ROM's title and version from MAME's game list; the ROM name and no version when the
        /// list has no such ROM.
        /// </summary>
        public static void GetMameTitleAndVersion(string romFile, out string title, out string version)
        {
            (title, version) = QueryFirst("""SELECT "Title", "Version" FROM "MameFiles" WHERE "FileName" = $value""", romFile,
                reader => (reader.GetString(0), reader.IsDBNull(1) ? null : reader.GetString(1)), (romFile, null));
        }

        /// <summary>
        /// Runs the query on the database file with its one value as $value and reads its first
        /// row; none when it has no row.
        /// </summary>
        internal static T QueryFirst<T>(string sql, string value, Func<SqliteDataReader, T> read, T none = default)
        {
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabaseFile, Mode = SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
            connection.Open();
            using var command = connection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.AddWithValue("$value", value ?? string.Empty);
            using var reader = command.ExecuteReader();
            return reader.Read() ? read(reader) : none;
        }
    }

    /// <summary>
    /// A ROM's entry in MAME's game list.
    /// </summary>
    public class MameFileResult
    {
        public string CloneOf { get; set; }
    }
}
