/*
 * Drives the EmuMovies media search against a local media folder that is built once for the
 * process and named through the EMUMOVIES_MEDIA_FOLDER environment variable. The direct calls take
 * a user name, password, platform, title, file path and region. They return results with a media
 * type, a download URL and the search parameter that matched, and they report errors through an
 * out value. SearchParameters groups library games by platform and gathers results per platform,
 * reporting progress through callbacks and stopping when its cancel function says so. The bulk
 * test swaps a small Library into DataManagerBase.Instance and restores the previous instance
 * afterwards.
 */
using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.Search.EmuMovies;
using static Unbroken.ValtaLor.Search.EmuMovies.EmuMoviesWrapper;

namespace ValtaLor.Tests.Core;

/// <summary>
/// The media search against the media service's stand-in, which reads the folder made here. The
/// wrapper keeps what it fetched for the life of the process, so every test shares one folder.
/// </summary>
[Collection("Core")]
public class EmuMoviesTests
{
    /// <summary>
    /// Static so the folder is made only once: the wrapper keeps what it fetched for the life of
    /// the process, so every test must see the same files.
    /// </summary>
    private static readonly string MediaFolder = CreateMediaFolder();

    /// <summary>
    /// Each file holds its own relative path as text; only the names matter to the search.
    /// </summary>
    private static string CreateMediaFolder()
    {
        var folder = Directory.CreateTempSubdirectory("valtalor-emumovies-").FullName;
        foreach (var file in new[]
        {
            "NES/Box/Super Mario Bros. (USA).png",
            "NES/Box/Super Mario Bros. (Japan).png",
            "NES/Snap/Super Mario Bros. (USA).png",
            "NES/Video_Platforms_MP4/Nintendo NES.mp4",
            "Sega_Genesis/Box/Sonic The Hedgehog (USA, Europe).png",
            "Sega_Genesis/Snap/Sonic The Hedgehog (USA, Europe).png",
            "Arcade/Box/pacman.png",
        })
        {
            var path = Path.Combine(folder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, file);
        }

        // Set before any search runs, so the media service reads this folder.
        Environment.SetEnvironmentVariable("EMUMOVIES_MEDIA_FOLDER", folder);
        return folder;
    }

    /// <summary>
    /// Minimal data manager whose games are keyed by Id, the key that RemoveGame uses below.
    /// </summary>
    private sealed class Library(params GameBase[] games) : DataManagerBase
    {
        public override IReadOnlyDictionary<string, GameBase> Games { get; } = games.ToDictionary(g => g.Id);
    }

    [Fact]
    public void SearchRanksTheRequestedRegionFirstAndFillsOtherTypesFromAnyRegion()
    {
        Assert.True(Directory.Exists(MediaFolder));
        Assert.True(Login("user", "password"));
        // Only the three type folders present are listed, in this order.
        Assert.Equal(new[] { "Box", "Snap", "Video_Platforms_MP4" }, GetAllMediaTypes("user", "password", out var error));
        Assert.Equal(EmuMoviesError.NoError, error);

        var results = Search("user", "password", "Nintendo Entertainment System", "Super Mario Bros.", "/games/smb.nes", "Japan", out error);

        Assert.Equal(EmuMoviesError.NoError, error);
        // No Japanese snap exists, so Snap is filled from the USA file while Box uses the Japanese
        // one; the platform video is not among a game's results.
        Assert.Equal(new[] { "Box", "Snap" }, results.Select(r => r.MediaType.Name).OrderBy(n => n));
        Assert.Equal("https://media.emumovies.com/NES/Box/Super%20Mario%20Bros.%20%28Japan%29.png", results.Single(r => r.MediaType.Name == "Box").DownloadUrl);
        Assert.Contains("%28USA%29", results.Single(r => r.MediaType.Name == "Snap").DownloadUrl);
        Assert.Equal("Super Mario Bros.", results[0].SearchParameter.Title);

        // The game's own file name wins over its title and region.
        var byFile = Search("user", "password", "Nintendo Entertainment System", "Other Title", "/games/Super Mario Bros. (USA).nes", "Japan", out _);
        Assert.Contains("%28USA%29", byFile.Single(r => r.MediaType.Name == "Box").DownloadUrl);

        // An arcade title with its extension finds the ROM's media, named without the extension.
        var arcade = Search("user", "password", "Arcade", "pacman.zip", "/roms/pacman.zip", null, out _);
        Assert.Equal("https://media.emumovies.com/Arcade/Box/pacman.png", Assert.Single(arcade).DownloadUrl);
    }

    [Fact]
    public void BulkSearchOfTheLibraryGroupsGamesByPlatformAndKeepsTheAskedTypes()
    {
        var previous = DataManagerBase.Instance;
        DataManagerBase.Instance = new Library(
            new GameBase { Id = "1", Title = "Sonic The Hedgehog", Region = "Europe", Platform = "Sega Mega Drive", ApplicationPath = "sonic.md" },
            new GameBase { Id = "2", Title = "Super Mario Bros.", Region = "USA", Platform = "Nintendo Entertainment System", ApplicationPath = "smb.nes" });
        try
        {
            var parameters = new SearchParameters(null, DataManagerBase.Instance.Games.Values, new[] { "Box" });
            var messages = new List<string>();
            // The progress callback records each message, and a cancel function that returns false
            // lets every platform be searched.
            var results = parameters.GetResults("user", "password", () => false, (message, _) => messages.Add(message), _ => { });

            // Results are keyed by each game's own Platform value, even though Sonic's media
            // folder is Sega_Genesis.
            Assert.Equal(new[] { "Nintendo Entertainment System", "Sega Mega Drive" }, results.Keys.OrderBy(k => k));
            // Sonic's Europe region matches the file marked (USA, Europe).
            Assert.Contains("Sonic%20The%20Hedgehog%20%28USA%2C%20Europe%29.png", results["Sega Mega Drive"].Single().DownloadUrl);
            Assert.Equal("Box", results["Nintendo Entertainment System"].Single().MediaType.Name);
            Assert.Contains("Searching EmuMovies for Sega Mega Drive...", messages);

            parameters.RemoveGame("2");
            // With game 2 removed, only Sega Mega Drive is searched; null callbacks are accepted.
            Assert.Equal(new[] { "Sega Mega Drive" }, parameters.GetResults("user", "password", () => false, null, null).Keys);
            // A cancel function that already returns true stops the search before any platform, so
            // the result is empty.
            Assert.Empty(parameters.GetResults("user", "password", () => true, null, null));
        }
        finally
        {
            // Instance is global, so it is put back even when an assertion fails.
            DataManagerBase.Instance = previous;
        }
    }

    [Fact]
    public void PlatformVideosCarryTheThemeMediaTypeAndErrorsAreReported()
    {
        var videos = GetPlatformVideos("user", "password", "Nintendo Entertainment System", out var error, out _);
        Assert.Equal(EmuMoviesError.NoError, error);
        var video = Assert.Single(videos);
        // The video is reported under the theme media type even though its file sits in the
        // platform video folder.
        Assert.Equal("Video_Themes_MP4", video.MediaType.Name);
        Assert.Equal("Nintendo NES", video.SearchParameter.Title);
        Assert.Equal("https://media.emumovies.com/NES/Video_Platforms_MP4/Nintendo%20NES.mp4", video.DownloadUrl);

        // An unknown platform gives null and SystemNotFound; an empty user name gives null and
        // CouldNotLogin.
        Assert.Null(Search("user", "password", "No Such Platform", "Title", null, null, out error));
        Assert.Equal(EmuMoviesError.SystemNotFound, error);
        Assert.Null(Search("", "password", "Nintendo NES", "Title", null, null, out error));
        Assert.Equal(EmuMoviesError.CouldNotLogin, error);
    }

    [Fact]
    public void SearchValueOfAMameCloneTakesItsParentsTitleAsTheAlternateTitle()
    {
        // pacman takes Puck Man as its alternate title, while puckman itself gets none.
        Assert.Equal("Puck Man", new EmuMoviesSearchValue(new GameBase { Title = "Pac-Man", ApplicationPath = "/roms/pacman.zip" }).AlternateTitle);
        Assert.Null(new EmuMoviesSearchValue(new GameBase { Title = "Puck Man", ApplicationPath = "/roms/puckman.zip" }).AlternateTitle);
    }
}
