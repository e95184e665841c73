/*
 * These tests cover ProviderPlugin reading discovery lists from a JSON path served by the web run,
 * both through the playlists command and by calling the provider directly. Lists with a
 * priorityRank are ranked and printed in rank order; lists without one are random. A failed fetch
 * comes back as an unsuccessful response, and the next call fetches again.
 */
using Unbroken.ValtaLor.Plugins;
using Unbroken.ValtaLor.Windows.PlaylistProvider;
using ValtaLor.Tests.Plugins;
using ValtaLor.Tests.Support;

namespace ValtaLor.Tests.PluginsXemuMamePlaylists;

[Collection(StandIns.Web)]
public class PlaylistProviderTests
{
    /// <summary>
    /// Requests to this path are answered by whatever web.Put stored under it; before that they get
    /// a 404.
    /// </summary>
    private const string DiscoveryLists = "api.gamesdb.valtalor-app.com/api/discovery-lists";

    /// <summary>
    /// The success check comes first, with the provider's message shown if it fails; the enumerator
    /// is then drained once into a list.
    /// </summary>
    private static List<PlaylistBase> ReadAll(ProvideResponse response)
    {
        Assert.True(response.Success, response.Message);
        var lists = new List<PlaylistBase>();
        while (response.Enumerator.MoveNext())
            lists.Add(response.Enumerator.Current);
        return lists;
    }

    [Fact]
    public void PlaylistsPrintsTheRankedListsInRankOrderThenTheRandomOnes_FirstListIncluded()
    {
        PluginRun.Reset();
        using var web = StandIns.StartWeb();
        // Ranks arrive as 3, 1, 2 to show that the output is sorted by rank; the list with no rank
        // is the random one.
        web.Put(DiscoveryLists, """
            {"data": [
              {"id": 3, "title": "Third", "priorityRank": 3, "criteria": [{"field": "Genre", "comparison": "Equals", "value": "Racing"}]},
              {"id": 1, "title": "First", "subtitle": "Picked", "listType": "Carousel", "priorityRank": 1,
               "games": [{"id": 42, "title": "Halo", "platform": "Microsoft Xbox"}, {"title": "Pac-Man", "platform": "Arcade"}]},
              {"id": 2, "title": "Second", "priorityRank": 2, "criteria": [], "games": []},
              {"id": 9, "title": "Anything", "games": []}
            ]}
            """);

        var (code, output, _) = PluginRun.Run("playlists");

        // A game without an id prints an empty id field, and each criterion prints as a "where"
        // line of field, comparison and value.
        Assert.Equal(0, code);
        // Empty criteria fall through to the (empty) manual list.
        Assert.Equal(
            "ranked\t1\tFirst\tPicked\tCarousel\n\tgame\t42\tHalo\tMicrosoft Xbox\n\tgame\t\tPac-Man\tArcade\n" +
            "ranked\t2\tSecond\t\t\n" +
            "ranked\t3\tThird\t\t\n\twhere\tGenre Equals Racing\n" +
            "random\t9\tAnything\t\t\n", output);
    }

    [Fact]
    public void AFailedFetchIsReported_AndRetriedOnTheNextCall()
    {
        using var web = StandIns.StartWeb();
        var provider = new ProviderPlugin();

        // Nothing has been put at the path yet, so the fetch fails with 404 in its message.
        var failed = provider.ProvidePrioritizedPlaylists();
        Assert.False(failed.Success);
        Assert.Contains("404", failed.Message);

        // The same provider instance fetches again after the failure instead of keeping the failed
        // result.
        web.Put(DiscoveryLists, """{"data": [{"id": 1, "title": "Ranked", "priorityRank": 1, "games": []}]}""");
        Assert.Equal("Ranked", Assert.Single(ReadAll(provider.ProvidePrioritizedPlaylists())).Title);
        // Every list here is ranked, so the random call reports failure with a fixed message.
        var noRandom = provider.ProvideRandomPlaylists();
        Assert.Equal((false, "No non-priority playlists were found!"), (noRandom.Success, noRandom.Message));
    }
}
