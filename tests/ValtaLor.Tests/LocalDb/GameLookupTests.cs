/*
 * Reads seeded games back through the id, grouping, rating, Steam and image lookups of GamesDb.
 * Ids 1 to 5 are the games inserted by TestDb, and 99 stands for an id that does not exist.
 * Multi-value columns are split on ';' for the genre, developer and publisher groupings. The
 * platform, rating, max-player and raw-name groupings instead keep each stored value whole as its
 * key. Dictionary keys are looked up case-insensitively.
 */
using Unbroken.ValtaLor.LocalDb;

namespace ValtaLor.Tests.LocalDb;

public class GameLookupTests
{
    public GameLookupTests() => TestDb.Open();

    [Fact]
    public async Task GamesAreFoundByIdWithTheirAlternateNames()
    {
        // Game 1 is the only game seeded with an alternate title.
        var result = await GamesDb.GetGameByIdAsync(1, includeAlternateNames: true);
        Assert.Equal("Super Mario World", result.Game!.Name);
        Assert.Equal("Super Mario Bros. 4", Assert.Single(result.AlternateNames).AlternateName);

        // A missing id gives a result whose Game is null rather than a null result, while the bulk
        // lookups simply leave the missing id out.
        Assert.Null((await GamesDb.GetGameByIdAsync(99)).Game);
        Assert.Equal([1, 4], (await GamesDb.GetGamesByIdAsync([1, 4, 99])).Keys.Order());
        Assert.Equal(Enumerable.Range(1, 5), (await GamesDb.GetAllGameIdsAsync()).Order());
        Assert.Equal([2, 3], (await GamesDb.GetGameDataByGameIds([2, 3, 99])).Keys.Order());
    }

    [Fact]
    public async Task DictionaryByIdKeepsTheAlternateNamesItLoaded()
    {
        // Alternate names are loaded by default. A game with none gets an empty list, not null.
        var withNames = await GamesDb.GetDictionaryByIDAsync([1, 2]);
        var withoutNames = await GamesDb.GetDictionaryByIDAsync([1], includeAlternateNames: false);

        Assert.Equal("Super Mario Bros. 4", Assert.Single(withNames[1].AlternateNames).AlternateName);
        Assert.Empty(withNames[2].AlternateNames);
        Assert.Empty(withoutNames[1].AlternateNames);
    }

    [Fact]
    public async Task MultiValueFieldsAreSplitOnTheSemicolonIgnoringCase()
    {
        // Zelda's "Action;Adventure" and Mario's "Platform;Adventure" both feed the lower-case key
        // "adventure", which gives games 1 and 5.
        var genres = await GamesDb.GetGameIdsByGenreAsync();
        Assert.Equal([1, 5], genres["adventure"].Order());
        Assert.Equal([1, 3], genres["Platform"].Order());
        Assert.Equal([2, 3], (await GamesDb.GetGameIdsByDeveloperAsync())["id software"].Order());
        // Apogee is in Keen's developer list but is also its publisher. Only the developer column
        // counts here, so Doom's GT Interactive does not appear.
        Assert.Equal([3], (await GamesDb.GetGameIdsByDeveloperAsync())["Apogee"]);
        Assert.Equal([1, 5], (await GamesDb.GetGameIdsByPublisherAsync())["Nintendo"].Order());
    }

    [Fact]
    public async Task WholeFieldGroupingsKeepEachStoredValue()
    {
        // The stored value is "Windows", so the lower-case key only finds it because lookups
        // ignore case.
        Assert.Equal([4], (await GamesDb.GetGameIdsByPlatformAsync())["windows"]);
        Assert.Equal([2, 4], (await GamesDb.GetGameIdsByRatingAsync())["M - Mature"].Order());
        Assert.Equal([2, 4], (await GamesDb.BuildEsrbToGameIdsAsync())["M - Mature"].Order());
        // Doom II is seeded with 4 players and Mario with 2, which leaves 3, 4 and 5 under one
        // player.
        Assert.Equal([3, 4, 5], (await GamesDb.GetGameIdsByMaxPlayersAsync())[1].Order());
        Assert.Equal([2], (await GamesDb.GetIdsByMaxPlayers())[4]);
        // Keys here are whole stored strings, so Mario's combined genre field stays one key.
        Assert.Contains("Platform;Adventure", (await GamesDb.GetIdsByGenreName()).Keys);
        Assert.Equal([3], (await GamesDb.GetIdsByProducerName())["id Software;Apogee"]);
        Assert.Equal([1, 5], (await GamesDb.BuildPlatformToGameIdsAsync())["Super Nintendo Entertainment System"].Order());
        Assert.Equal([4], (await GamesDb.BuildPublisherToGameIdsAsync())["Valve"]);
    }

    [Fact]
    public async Task RatingsComeFromTheCommunityColumns()
    {
        var ratings = await GamesDb.GetCommunityStarRatingsByIdAsync([1, 3]);
        // Keen has a null rating and a count of 0, and both come back unchanged.
        Assert.Equal(((float?)4.5f, 120), ratings[1]);
        Assert.Equal(((float?)null, 0), ratings[3]);
        Assert.Equal(((float?)4.8f, 300), (await GamesDb.GetCommunityRatingAndCommunityDeviceRatingByGameIdsAsync([4]))[4]);
        // The HashSet overload returns a record that carries the game's name.
        Assert.Equal("Half-Life 2", (await GamesDb.GetCommunityStarRatingsByIdAsync(new HashSet<int> { 4 }))[4].Name);
    }

    [Fact]
    public async Task SteamLookupsMapAppIdsAndGameIds()
    {
        // Only game 4 has a SteamAppId (220), so each direction holds one entry. Passing null
        // returns every mapping.
        Assert.Equal(new Dictionary<int, int> { [220] = 4 }, await GamesDb.GetSteamIdLookup());
        Assert.Equal(new Dictionary<int, int> { [4] = 220 }, await GamesDb.GetGameIdsToSteamAppIds(null));
    }

    [Fact]
    public async Task ImagesAreReadPerGameAndRegion()
    {
        // With no region and no preferred list, both of game 1's images come back.
        Assert.Equal(["smw-box-jp.png", "smw-box-na.png"], (await GamesDb.GetImagesAsync(1, null!, [])).Select(i => i.FileName).Order());
        // Listing "Japan" puts the Japanese box first, which is why this result is compared
        // without sorting.
        Assert.Equal(["smw-box-jp.png", "smw-box-na.png"], (await GamesDb.GetImagesAsync(1, null!, ["Japan"])).Select(i => i.FileName));
        var japan = Assert.Single(await GamesDb.GetImagesAsync(1, "Japan", []));
        // CRC32 2 identifies the Japanese image inserted by TestDb.
        Assert.Equal(2u, japan.CRC32);
        Assert.Empty(await GamesDb.GetImagesAsync(2, null!, []));
    }
}
