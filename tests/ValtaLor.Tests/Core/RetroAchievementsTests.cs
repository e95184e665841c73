/*
 * Before each test, writes a ROM file with known bytes into a temp folder, registers canned JSON
 * replies for the console list and the game list with the web runner, and copies rahasher.exe into
 * the root's ThirdParty folder. Dispose stops the runner and deletes the folder. The tests look up
 * consoles by platform name, games by console id and game ids by MD5 hash. They also check how
 * UpdateRetroAchievementFields fills in or clears a game's id and hash.
 */
using System.Security.Cryptography;
using Unbroken.ValtaLor;
using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.Integrations.RetroAchievements;
using ValtaLor.Tests.Support;

namespace ValtaLor.Tests.Core;

/// <summary>
/// RetroAchievements' consoles and game lists from its host (the web stand-in), and the game's
/// hash from rahasher (its stand-in) under the root folder. The client keeps what it fetched for
/// the life of the process, so every test serves the same files.
/// </summary>
[Collection(StandIns.Web)]
public sealed class RetroAchievementsTests : IDisposable
{
    private readonly StandIns.WebRun web = StandIns.StartWeb();
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test gets its own ROM folder.
    /// </summary>
    private readonly string romFolder = Directory.CreateTempSubdirectory("valtalor-ra-").FullName;
    private readonly string rom;

    public RetroAchievementsTests()
    {
        rom = Path.Combine(romFolder, "Super Mario Bros. (USA).nes");
        // The content is bytes 0 to 255 repeating over 1000 bytes. Any fixed content works, as
        // long as its hash is the one put in the game list below.
        File.WriteAllBytes(rom, Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray());
        // The game list gets upper-case hex, while the tests query with lower-case hex. The match
        // at the assertions therefore has to ignore case.
        var hash = Convert.ToHexString(MD5.HashData(File.ReadAllBytes(rom)));

        // The console list holds short names only, and the first test expects longer and regional
        // platform names to map onto them.
        web.Put("retroachievements.org/API/API_GetConsoleIDs.php", """[{"ID":"1","Name":"Sega Genesis"},{"ID":"7","Name":"NES"}]""");
        // The first title carries an HTML entity for its apostrophe, which GetGamesForConsole is
        // expected to decode. The second game's only hash is the ROM's hash.
        web.Put("retroachievements.org/API/API_GetGameList.php/i=7",
            $$"""[{"Title":"Kirby&#39;s Adventure","ID":"1000","ConsoleID":"7","Hashes":["0123"]},{"Title":"Super Mario Bros.","ID":"1446","ConsoleID":"7","Hashes":["{{hash}}"]}]""");
        // rahasher.exe is placed where UpdateRetroAchievementFields is expected to run it when
        // rehash is true.
        StandIns.CopyProgram("rahasher.exe", Path.Combine(NamingHelper.RootFolder, "ThirdParty", "RetroAchievements"));
    }

    public void Dispose()
    {
        web.Dispose();
        Directory.Delete(romFolder, true);
    }

    [Fact]
    public void ConsolesAndGamesAreFoundByPlatformNameAndHash()
    {
        Assert.Equal("7", RetroAchievements.GetConsoleId("user", "key", new PlatformBase { Name = "Nintendo Entertainment System" }));
        Assert.Equal("1", RetroAchievements.GetConsoleId("user", "key", new PlatformBase { Name = "Sega Mega Drive" }));
        // A platform with no matching console, or a blank name, gives null rather than a near
        // match.
        Assert.Null(RetroAchievements.GetConsoleId("user", "key", new PlatformBase { Name = "Nintendo Wii" }));
        Assert.Null(RetroAchievements.GetConsoleId("user", "key", new PlatformBase { Name = " " }));

        var games = RetroAchievements.GetGamesForConsole("user", "key", "7");
        Assert.Equal("Kirby's Adventure", games[0].Title);
        // An empty console id gives an empty list, not null.
        Assert.Empty(RetroAchievements.GetGamesForConsole("user", "key", ""));

        var hash = Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(rom)));
        Assert.Equal("1446", RetroAchievements.GetRetroAchievementsId("user", "key", "7", hash));
        Assert.Null(RetroAchievements.GetRetroAchievementsId("user", "key", "7", "ffff"));
    }

    [Fact]
    public void GameFieldsAreFilledFromRahasherAndTheGameList()
    {
        var game = new GameBase { Title = "Super Mario Bros.", Platform = "Nintendo Entertainment System", ApplicationPath = rom };
        // With rehash true, the hash is computed from the ROM file and then used to look up the
        // id. Both values are expected to match the second list entry.
        RetroAchievements.UpdateRetroAchievementFields("user", "key", game, rehash: true);
        Assert.Equal("1446", game.RetroAchievementsId);
        Assert.Equal(Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(rom))), game.RetroAchievementsHash);

        // A stored hash that no game lists clears only the id.
        game.RetroAchievementsHash = "ffff";
        RetroAchievements.UpdateRetroAchievementFields("user", "key", game, rehash: false);
        Assert.Equal((null, "ffff"), (game.RetroAchievementsId, game.RetroAchievementsHash));

        // A .7z that can't be extracted can't be hashed.
        var archive = new GameBase { Platform = "NES", ApplicationPath = Path.Combine(romFolder, "game.7z") };
        RetroAchievements.UpdateRetroAchievementFields("user", "key", archive, rehash: true);
        // COULDNTFILEHASH is stored in place of a hash, and the id stays null.
        Assert.Equal((null, "COULDNTFILEHASH"), (archive.RetroAchievementsId, archive.RetroAchievementsHash));

        // A platform with no console clears both fields, even an id and hash that were already
        // stored.
        var unknown = new GameBase { Platform = "Nintendo Wii", ApplicationPath = rom, RetroAchievementsId = "5", RetroAchievementsHash = "x" };
        RetroAchievements.UpdateRetroAchievementFields("user", "key", unknown, rehash: true);
        Assert.Equal((null, null), (unknown.RetroAchievementsId, unknown.RetroAchievementsHash));
    }
}
