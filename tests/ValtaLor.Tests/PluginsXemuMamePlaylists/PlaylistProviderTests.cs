using Unbroken.ValtaLor.Plugins;
using Unbroken.ValtaLor.Windows.PlaylistProvider;
using ValtaLor.Tests.Support;

namespace ValtaLor.Tests.PluginsXemuMamePlaylists;

[Collection(StandIns.Web)]
public class PlaylistProviderTests
{
    private const string DiscoveryLists = "api.gamesdb.valtalor-app.com/api/discovery-lists";

    private static List<PlaylistBase> ReadAll(ProvideResponse response)
    {
        Assert.True(response.Success, response.Message);
        var lists = new List<PlaylistBase>();
        while (response.Enumerator.MoveNext())
            lists.Add(response.Enumerator.Current);
        return lists;
    }

    [Fact]
    public void ProvidesTheRankedListsInRankOrderThenTheRandomOnes_FirstListIncluded()
    {
        using var web = StandIns.StartWeb();
        web.Put(DiscoveryLists, """
            {"data": [
              {"id": 3, "title": "Third", "priorityRank": 3, "criteria": [{"field": "Genre", "comparison": "Equals", "value": "Racing"}]},
              {"id": 1, "title": "First", "priorityRank": 1, "sortBy": "Title", "sortAsc": false,
               "games": [{"id": 42, "title": "Halo", "platform": "Microsoft Xbox"}]},
              {"id": 2, "title": "Second", "priorityRank": 2, "criteria": [], "games": []},
              {"id": 9, "title": "Anything", "games": [{"id": 7, "title": "Pac-Man", "platform": "Arcade"}]}
            ]}
            """);
        var provider = new ProviderPlugin();

        var ranked = ReadAll(provider.ProvidePrioritizedPlaylists());
        var random = ReadAll(provider.ProvideRandomPlaylists());

        Assert.Equal(["First", "Second", "Third"], ranked.Select(l => l.Title));
        var first = Assert.IsType<ManualPlaylist>(ranked[0]);
        Assert.True(first.ArrangeByDesc);
        var game = Assert.Single(first.Items);
        Assert.Equal(((int?)42, "Halo", "Microsoft Xbox"), (game.ValtaLorGamesDatabaseId, game.GameTitle, game.Platform));
        // Empty criteria fall through to the (empty) manual list.
        Assert.Empty(Assert.IsType<ManualPlaylist>(ranked[1]).Items);
        var criterion = Assert.Single(Assert.IsType<AutomaticPlaylist>(ranked[2]).Criteria);
        Assert.Equal(("Genre", "Equals", "Racing"), (criterion.Field, criterion.Comparison, criterion.Value));
        Assert.Equal("9", Assert.Single(random).Id);
    }

    [Fact]
    public void AFailedFetchIsReported_AndRetriedOnTheNextCall()
    {
        using var web = StandIns.StartWeb();
        var provider = new ProviderPlugin();

        var failed = provider.ProvidePrioritizedPlaylists();
        Assert.False(failed.Success);
        Assert.Contains("404", failed.Message);

        web.Put(DiscoveryLists, """{"data": [{"id": 1, "title": "Ranked", "priorityRank": 1, "games": []}]}""");
        Assert.Equal("Ranked", Assert.Single(ReadAll(provider.ProvidePrioritizedPlaylists())).Title);
        var noRandom = provider.ProvideRandomPlaylists();
        Assert.Equal((false, "No non-priority playlists were found!"), (noRandom.Success, noRandom.Message));
    }
}
