/*
 * Checks how MS-DOS games are recognised from a folder or from a startup file name plus candidate
 * titles, against the shared database built by TestDb. Folder tests build throwaway game folders
 * of empty files under a temp directory owned by the test instance. The seeded games they expect
 * back are Doom II (id 2), Commander Keen 4 (id 3) and Half-Life 2 (id 4). Folder recognition
 * returns the game and the path of the startup file it found, while the name-and-titles lookup
 * also reports which argument matched.
 */
using Unbroken.ValtaLor.LocalDb;

namespace ValtaLor.Tests.LocalDb;

public class DosRecognitionTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own folder, and Dispose
    /// deletes it with everything inside.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("valtalor-dos-").FullName;

    public DosRecognitionTests() => TestDb.Open();

    public void Dispose() => Directory.Delete(folder, true);

    private string GameFolder(string name, params string[] files)
    {
        var path = Path.Combine(folder, name);
        // The bin subfolder is always made so that a startup file can sit one level below the game
        // folder.
        Directory.CreateDirectory(Path.Combine(path, "bin"));
        foreach (var file in files)
            File.WriteAllText(Path.Combine(path, file), string.Empty);
        return path;
    }

    [Fact]
    public async Task FolderIsRecognisedByItsStartupFileAndTitle()
    {
        // Extensions match in any case, as on Windows.
        var path = GameFolder("Doom II (1994)", "SETUP.EXE", Path.Combine("bin", "DOOM2.EXE"));

        // Only bin\DOOM2.EXE matches the seeded StartupFile of Doom II, so SETUP.EXE at the root
        // is passed over.
        var result = await GamesDb.FindDosGameByFolderPathAsync(path);

        Assert.Equal("Doom II", result!.Game!.Name);
        Assert.Equal(Path.Combine(path, "bin", "DOOM2.EXE"), result.FilePath);
        // Heretic is not seeded, so a folder holding its executable is not recognised at all.
        Assert.Null(await GamesDb.FindDosGameByFolderPathAsync(GameFolder("Heretic", "HERETIC.EXE")));
    }

    [Fact]
    public async Task StartupFileAndTitleAreMatchedInOrder()
    {
        var exact = await GamesDb.FindDosGameByStartupFileNameAndPossibleTitlesAsync(@"C:\Games\KEEN4\keen4e.exe", null, "Keen", "Commander Keen 4 - Secret of the Oracle.zip");
        // The file name keen4e.exe matches KEEN4E.EXE. Index 3 is the zip name, counting the path
        // argument as 0, so "Keen" at index 2 did not count as a match.
        Assert.Equal((3, 3), (exact!.Game!.DatabaseID, exact.MatchingTitleIndex));

        // No startup file matches: the title alone finds the game.
        Assert.Equal(2, (await GamesDb.FindDosGameByStartupFileNameAndPossibleTitlesAsync("GO.BAT", "Doom II", null, null))!.Game!.DatabaseID);
        Assert.Null(await GamesDb.FindDosGameByStartupFileNameAndPossibleTitlesAsync("GO.BAT", "Heretic", null, null));
    }

    [Fact]
    public async Task ContainsPassPrefersTheGameWithTheStartupFile()
    {
        // The title names both Doom II and Commander Keen 4, and the startup file KEEN4E.EXE
        // settles it for game 3. Index 1 is that title.
        var result = await GamesDb.FindDosGameByStartupFileNameAndPossibleTitlesAsync("KEEN4E.EXE", "Doom II and Commander Keen 4: Secret of the Oracle", null, null);

        Assert.Equal(3, result!.Game!.DatabaseID);
        Assert.Equal(1, result.MatchingTitleIndex);
    }

    [Fact]
    public async Task WindowsReleasesAreFoundForDosTitles()
    {
        // Half-Life 2 is seeded with no DOS flag, yet the DOS lookup still returns it by its
        // title.
        var result = await GamesDb.FindDosGameByStartupFileNameAndPossibleTitlesAsync("HL2.EXE", "Half-Life 2", null, null);

        Assert.Equal(4, result!.Game!.DatabaseID);
    }
}
