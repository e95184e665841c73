/*
 * Builds the metadata database shared by all tests once per test process and offers a helper that
 * runs one parameterised SQL statement against any database file. Create runs on the first call to
 * Open, through the Lazy field. It deletes any leftover file, points the factory at the path and
 * creates the schema. Only then does it insert the Windows platform, five games with fixed
 * DatabaseIDs, one alternate title and two images.
 */
using Microsoft.Data.Sqlite;
using Unbroken.ValtaLor.LocalDb;

namespace ValtaLor.Tests.LocalDb;

/// <summary>
/// The one metadata database of a test run (LocalDbContextFactory takes one path per process):
/// made from the shipped schema and seed like the program's start makes it, plus the test games
/// below. The program's start (ProgramStart, before any test) then sets the host delegates on it.
/// Other tests that need the database call <see cref="Open"/> too.
/// </summary>
internal static class TestDb
{
    /// <summary>
    /// Lazy's default mode runs Create only once even when several test classes open the database
    /// at the same time, and if Create throws, every later Open rethrows the same exception.
    /// </summary>
    private static readonly Lazy<string> path = new(Create);

    public static string Open() => path.Value;

    public static void Exec(string file, string sql, params object?[] values)
    {
        // Pooling is off, so no pooled connection keeps the file open after Exec returns.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        for (var i = 0; i < values.Length; i++)
            command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    private static string Create()
    {
        // The process id keeps each test run apart, and deleting a leftover file keeps the fixed
        // DatabaseIDs below from clashing with rows already there.
        var file = Path.Combine(Path.GetTempPath(), "valtalor-tests-" + Environment.ProcessId, "Metadata", "ValtaLor.Metadata.db");
        if (File.Exists(file))
            File.Delete(file);

        // Initialize has to fix the path before the database is created, and later calls with
        // another path throw.
        LocalDbContextFactory.Initialize(file);
        LocalDbContextFactory.CreateDatabaseIfMissing(file);

        // Windows is added for Half-Life 2, and the platform count in PlatformAndEmulatorTests
        // includes it.
        Exec(file, """INSERT INTO "Platforms" ("Name", "Category") VALUES (@p0, @p1)""", "Windows", "Computer");
        const string insertGame = """
            INSERT INTO "Games" ("DatabaseID", "Name", "CompareName", "Platform", "Genres", "Developer", "Publisher", "ESRB",
                "MaxPlayers", "CommunityRating", "CommunityRatingCount", "DOS", "StartupFile", "SteamAppId")
            VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8, @p9, @p10, @p11, @p12, @p13)
            """;
        // Each CompareName is the seeded lower-case form without punctuation, and in these rows
        // some small words such as "the" and "a" are also dropped.
        Exec(file, insertGame, 1, "Super Mario World", "super mario world", "Super Nintendo Entertainment System", "Platform;Adventure",
            "Nintendo EAD", "Nintendo", "E - Everyone", 2, 4.5, 120, null, null, null);
        // Doom II and Keen are the only games with the DOS flag and a StartupFile.
        Exec(file, insertGame, 2, "Doom II", "doom ii", "MS-DOS", "Shooter", "id Software", "GT Interactive", "M - Mature", 4, 4.2, 80, 1, "DOOM2.EXE", null);
        Exec(file, insertGame, 3, "Commander Keen 4: Secret of the Oracle", "commander keen 4 secret of oracle", "MS-DOS", "Platform",
            "id Software;Apogee", "Apogee", null, 1, null, 0, 1, "KEEN4E.EXE", null);
        // Half-Life 2 is the only game with a SteamAppId.
        Exec(file, insertGame, 4, "Half-Life 2", "half life 2", "Windows", "Shooter", "Valve", "Valve", "M - Mature", 1, 4.8, 300, null, null, 220);
        Exec(file, insertGame, 5, "The Legend of Zelda: A Link to the Past", "legend of zelda link to past", "Super Nintendo Entertainment System",
            "Action;Adventure", "Nintendo EAD", "Nintendo", "E - Everyone", 1, 4.7, 150, null, null, null);
        Exec(file, """INSERT INTO "GameAlternateTitles" ("DatabaseID", "AlternateName", "Region", "AltNameCompareValue") VALUES (@p0, @p1, @p2, @p3)""",
            1, "Super Mario Bros. 4", "Japan", "super mario bros 4");
        const string insertImage = """INSERT INTO "GameImages" ("FileName", "CRC32", "DatabaseID", "Region", "Type") VALUES (@p0, @p1, @p2, @p3, @p4)""";
        // The CRC32 values 1 and 2 let tests tell the two box images of game 1 apart.
        Exec(file, insertImage, "smw-box-na.png", 1, 1, "North America", "Box - Front");
        Exec(file, insertImage, "smw-box-jp.png", 2, 1, "Japan", "Box - Front");

        return file;
    }
}
