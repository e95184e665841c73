/*
 * Exercises GamesDatabase's cloud account calls against the web host: signing in, checking tokens,
 * storing and reading per-game statistics, star ratings and the arcade leaderboards. The token
 * from SignIn is passed to every statistics call, and the user id ties the stored rows together
 * across calls. The leaderboard test registers JSON bodies with web.Put. It then checks both the
 * raw arrays and the objects built from them with titles from the local game list.
 */
using Newtonsoft.Json.Linq;
using Unbroken.ValtaLor.Cloud;
using ValtaLor.Tests.Support;

namespace ValtaLor.Tests.Core;

/// <summary>
/// The cloud account, its game statistics and the arcade leaderboards, from their host (the web
/// stand-in).
/// </summary>
[Collection(StandIns.Web)]
public class CloudAccountTests
{
    /// <summary>
    /// Reads a property by reflection, because the high-score and popular-game results are objects
    /// whose type the test doesn't name.
    /// </summary>
    private static object? Read(object item, string property) => item.GetType().GetProperty(property)!.GetValue(item);

    [Fact]
    public void SignedInAccountKeepsItsGameStatisticsAndStarRatings()
    {
        using var web = StandIns.StartWeb();
        var user = Guid.NewGuid();
        // An empty password gives no token.
        Assert.Null(GamesDatabase.SignIn("player@example.com", ""));
        var token = GamesDatabase.SignIn("player@example.com", "secret");
        Assert.True(GamesDatabase.ValidateToken(token));
        Assert.False(GamesDatabase.ValidateToken(" "));

        var updated = new DateTime(2024, 6, 1, 12, 0, 0, DateTimeKind.Local);
        var stats = Enumerable.Range(1, 3).Select(i => new GamesDatabase.GameStatistics { DatabaseId = i, PlayCount = i * 10, Favorite = i == 2, LastUpdatedDate = updated }).ToArray();
        // Null means the three rows were stored; a failure comes back as a message, as the
        // missing-token check at the end shows.
        Assert.Null(GamesDatabase.SetGameStatistics(token, user, stats));

        // Asks for ids 2 and 9; only 2 was stored, so a single row comes back with the values set
        // for i = 2: play count 20 and favourite.
        var some = GamesDatabase.GetGameStatistics(token, user, 2, 9);
        var second = Assert.Single(some);
        Assert.Equal((2, 20, true), (second.DatabaseId, second.PlayCount, second.Favorite));
        Assert.Equal(updated, second.LastUpdatedDate);
        // A null date returns every row, while a date a day after the last update returns none, so
        // the date acts as a lower bound on LastUpdatedDate.
        Assert.Equal(3, GamesDatabase.GetAllGameStatistics(token, user, null).Length);
        Assert.Empty(GamesDatabase.GetAllGameStatistics(token, user, updated.AddDays(1)));

        GamesDatabase.SetStarRating(token, user.ToString(), 3, 4.5f);
        // The rating may not be visible right after SetStarRating, so the test polls every 50 ms
        // for up to ten seconds before the final check.
        var deadline = DateTime.Now.AddSeconds(10);
        while (GamesDatabase.GetGameStatistics(token, user, 3).Single().StarRating != 4.5f && DateTime.Now < deadline)
            Thread.Sleep(50);
        Assert.Equal(4.5f, GamesDatabase.GetGameStatistics(token, user, 3).Single().StarRating);

        // Without a valid token nothing is stored or read.
        Assert.Equal("Missing Token", GamesDatabase.SetGameStatistics("", user, stats));
        Assert.Null(GamesDatabase.GetAllGameStatistics("", user, null));
    }

    [Fact]
    public void ArcadeLeaderboardsAreReadFromTheService()
    {
        using var web = StandIns.StartWeb();
        // Nothing is registered yet, so both downloads fail and return null.
        Assert.Null(GamesDatabase.DownloadMameTopPlayers());
        Assert.Null(GamesDatabase.DownloadMameHighScoresForGamerTag("ACE"));

        web.Put("gamesdb.example/valtalor/getmametopplayers", """[{"GamerTag":"ACE","Score":9000}]""");
        web.Put("gamesdb.example/valtalor/getmamegamehighscoresforgamertag/gamerTag=ACE", """[{"RomFile":"pacman","Score":123456,"Placement":1500}]""");
        web.Put("gamesdb.example/valtalor/getmamemostpopulargames", """[{"RomFile":"galagamw"},{"RomFile":"nosuchrom"}]""");
        web.Put("gamesdb.example/valtalor/getmamegameleaderboard/romFile=pacman", """[{"GamerTag":"ACE","Score":123456}]""");

        Assert.Equal("ACE", ((JArray)GamesDatabase.DownloadMameTopPlayers())[0]["GamerTag"]!.ToString());

        // Titles and versions come from MAME's game list in the local database.
        var score = Assert.Single((IEnumerable<object>)GamesDatabase.DownloadMameHighScoresForGamerTag("ACE"));
        Assert.Equal(("Pac-Man", "Midway", 123456L), (Read(score, "Name"), Read(score, "Version"), Read(score, "Score")));
        // The placement uses the current culture's group separator, so the expected text is built
        // with the same format instead of written out.
        Assert.Equal($"#{1500:N0}", Read(score, "Placement"));

        var popular = ((IEnumerable<object>)GamesDatabase.DownloadMameMostPopularGames()).ToList();
        // A ROM the list doesn't have keeps its name, as title and version.
        Assert.Equal(new[] { "1.  Galaga Midway set 1", "2.  nosuchrom nosuchrom" }, popular.Select(p => $"{Read(p, "Name")} {Read(p, "Version")}"));

        Assert.Equal("123456", ((JArray)GamesDatabase.DownloadMameGameLeaderboard("pacman"))[0]["Score"]!.ToString());
        // No weekly leaderboard body was registered, so that call returns null.
        Assert.Null(GamesDatabase.DownloadMameGameLeaderboardWeekly("pacman"));
    }
}
