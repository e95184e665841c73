/*
 * Exercises the three title searches and the letter-pair similarity score against the five seeded
 * games. Exact, cautious and fuzzy searches each take an optional platform, two flags, the title
 * and an optional launch path. Their results report whether the search widened to all games. The
 * tests show the flags excluding a game without a launch path and allowing a search to widen when
 * the platform yields nothing.
 */
using Unbroken.ValtaLor.LocalDb;

namespace ValtaLor.Tests.LocalDb;

public class TitleSearchTests
{
    private const string Snes = "Super Nintendo Entertainment System";

    public TitleSearchTests() => TestDb.Open();

    /// <summary>
    /// A result without a game shows up as a null name.
    /// </summary>
    private static IEnumerable<string?> Names(IEnumerable<Unbroken.ValtaLor.LocalDb.Models.DbSearchResult> results) => results.Select(r => r.Game?.Name);

    [Fact]
    public async Task ExactSearchFindsATitleOnItsPlatformIgnoringCase()
    {
        // The alias "SNES" resolves to the seeded platform, and the title matches despite its
        // case.
        var results = await GamesDb.SearchExactAsync("SNES", false, false, "super mario WORLD", null);

        Assert.Equal(["Super Mario World"], Names(results));
        Assert.False(results.UsedAllGamesSearch);
        Assert.Single(results.GetResultsMatchingAllGameDetails());
    }

    [Fact]
    public async Task ExactSearchFallsBackToAlternateNamesAndOtherPlatforms()
    {
        // With no platform the search covers every game, and it also matches the Japanese
        // alternate title of game 1.
        Assert.Equal(["Super Mario World"], Names(await GamesDb.SearchExactAsync(null, false, false, "Super Mario Bros. 4", null)));
        Assert.Empty(await GamesDb.SearchExactAsync("Windows", false, false, "Super Mario World", null));

        // Setting the second flag lets the search fall back to all games when the platform has no
        // match, and UsedAllGamesSearch reports that it did.
        var everywhere = await GamesDb.SearchExactAsync("Windows", false, true, "Super Mario World", null);
        Assert.True(everywhere.UsedAllGamesSearch);
        Assert.Single(everywhere);
        Assert.Empty(await GamesDb.SearchExactAsync("Atari Jaguar", false, false, "Super Mario World", null));
    }

    [Fact]
    public async Task ExactSearchHonoursSteamRules()
    {
        // App id 220 in the steam URL matches game 4's SteamAppId, while 70 does not and leaves it
        // out.
        Assert.Single(await GamesDb.SearchExactAsync("Windows", false, false, "Half-Life 2", "steam://rungameid/220"));
        Assert.Empty(await GamesDb.SearchExactAsync("Windows", false, false, "Half-Life 2", "steam://rungameid/70"));
        // With the first flag set and no launch path, the Steam game is not returned.
        Assert.Empty(await GamesDb.SearchExactAsync("Windows", true, false, "Half-Life 2", null));
    }

    [Fact]
    public async Task CautiousSearchMatchesNormalisedWords()
    {
        // Punctuation, the dropped "The" and the trailing "!" do not stop the match.
        var strong = await GamesDb.CautiousSearchForSimilarGameWithOptionalPlatformAsync(Snes, false, "Legend of Zelda - A Link to the Past!", false, null);
        Assert.Equal(["The Legend of Zelda: A Link to the Past"], Names(strong));

        // Two words of the title are enough, and the search stays on the platform.
        var broad = await GamesDb.CautiousSearchForSimilarGameWithOptionalPlatformAsync("SNES", false, "zelda past", false, null);
        Assert.Equal(["The Legend of Zelda: A Link to the Past"], Names(broad));
        Assert.False(broad.UsedAllGamesSearch);
    }

    [Fact]
    public async Task CautiousSearchBroadensOnlyWhenAllowed()
    {
        // Steam games are left out of the platform pass, then taken by the broadening pass.
        Assert.Empty(await GamesDb.CautiousSearchForSimilarGameWithOptionalPlatformAsync("Windows", true, "half life", false, null));
        Assert.Equal(["Half-Life 2"], Names(await GamesDb.CautiousSearchForSimilarGameWithOptionalPlatformAsync("Windows", true, "half life", true, null)));
        // Nothing on the platform, even broadly: all games are searched.
        var otherPlatform = await GamesDb.CautiousSearchForSimilarGameWithOptionalPlatformAsync("Windows", false, "Doom II", true, null);
        Assert.True(otherPlatform.UsedAllGamesSearch);
        Assert.Equal(["Doom II"], Names(otherPlatform));

        // An empty result is the shared Empty instance, so Assert.Same holds.
        Assert.Same(GamesDb.DbSearchResults.Empty, await GamesDb.CautiousSearchForSimilarGameWithOptionalPlatformAsync("Atari Jaguar", false, "doom", false, null));
        // A null platform always counts as an all-games search.
        var all = await GamesDb.CautiousSearchForSimilarGameWithOptionalPlatformAsync(null, false, "Doom II", false, null);
        Assert.True(all.UsedAllGamesSearch);
        Assert.Equal(["Doom II"], Names(all));
    }

    [Fact]
    public async Task FuzzySearchAcceptsSimilarTitlesAndWordsInAnyOrder()
    {
        // One missing letter is still similar enough to match.
        Assert.Equal(["Super Mario World"], Names(await GamesDb.FuzzySearchForGameWithOptionalPlatformAsync(Snes, false, "Super Mario Wrld", false, null)));
        Assert.Equal(["The Legend of Zelda: A Link to the Past"], Names(await GamesDb.FuzzySearchForGameWithOptionalPlatformAsync("SNES", false, "past zelda", false, null)));
        // An unknown platform with widening allowed searches every game.
        var everywhere = await GamesDb.FuzzySearchForGameWithOptionalPlatformAsync("Atari Jaguar", false, "half-life 2", true, null);
        Assert.Equal(["Half-Life 2"], Names(everywhere));
        Assert.True(everywhere.UsedAllGamesSearch);
        Assert.Empty(await GamesDb.FuzzySearchForGameWithOptionalPlatformAsync(Snes, false, "Metroid", false, null));
    }

    [Fact]
    public void StringSimilarityIsTheShareOfCommonLetterPairs()
    {
        // The score is twice the shared letter pairs over the total pairs. "France" has fr, ra,
        // an, nc, ce and "French" has fr, re, en, nc, ch, giving 2 × 2 / (5 + 5) = 0.4. Case is
        // ignored, and "Doom" and "Quake" share no pair, so they score 0.
        Assert.Equal(1.0, GamesDb.GetStringSimilarity("Doom", "DOOM"));
        Assert.Equal(0.4, GamesDb.GetStringSimilarity("France", "French"), 3);
        Assert.Equal(0.0, GamesDb.GetStringSimilarity("Doom", "Quake"));
    }
}
