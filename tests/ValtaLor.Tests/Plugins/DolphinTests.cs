using ValtaLor.Tests.Support;

namespace ValtaLor.Tests.Plugins;

/// <summary>
/// The Dolphin plug-in's jobs through the program's commands, against the update feed that the web
/// stand-in builds from the release folders each test makes.
/// </summary>
[Collection(StandIns.Web)]
public class DolphinTests
{
    /// <summary>
    /// Runs before every test, so each starts with an empty library, no installed emulators and
    /// freshly copied plug-ins; otherwise records left by an earlier test would show up in
    /// emulators or DataManager.Emulators.
    /// </summary>
    public DolphinTests() => PluginRun.Reset();

    /// <summary>A Windows build of the revision on the beta track, holding Dolphin and DolphinTool.</summary>
    private static void PublishDolphin(StandIns.WebRun web, string revision)
    {
        var source = Directory.CreateTempSubdirectory("valtalor-dolphin-").FullName;
        // Only Dolphin.exe gets a version.txt holding the revision, so the installed program
        // reports that revision; DolphinTool is copied without one.
        StandIns.CopyProgram("Dolphin.exe", Path.Combine(source, "Dolphin-x64"), revision);
        StandIns.CopyProgram("DolphinTool.exe", Path.Combine(source, "Dolphin-x64"));
        StandIns.Archive(Path.Combine(web.Folder, "dolphin-emu.org", "update", "latest", "beta", revision, "Windows x64", $"dolphin-{revision}-x64.7z"), source);
        // The archive already holds the folder's contents, with Dolphin-x64 at its top, so the
        // source folder is no longer needed.
        Directory.Delete(source, true);
    }

    /// <summary>A portable Dolphin install with its user folders, and a GameCube game of disc id GZLE01.</summary>
    private static (string Emulator, string Game) AddDolphinAndGame()
    {
        // Version 5.0-21264 is the current version that update compares against, and "-b -e" is
        // the command line that prepare prints.
        var emulator = PluginRun.AddEmulator("Dolphin.exe", "Dolphin", "5.0-21264", "Nintendo GameCube", "-b -e");
        foreach (var folder in new[] { "StateSaves", Path.Combine("GC", "USA", "Card A") })
            Directory.CreateDirectory(Path.Combine(PluginRun.EmulatorFolder("Dolphin"), "User", folder));
        // With portable.txt present, settings are written under the emulator's own User folder
        // rather than Documents, as the non-portable test shows.
        File.WriteAllText(Path.Combine(PluginRun.EmulatorFolder("Dolphin"), "portable.txt"), string.Empty);
        // The content becomes the game file's first bytes; the disc id GZLE01 in it reappears in
        // the save-state file name GZLE01.s-01.
        return (emulator, PluginRun.AddGame("Wind Waker.iso", "Nintendo GameCube", emulator, "GZLE01 disc image"));
    }

    [Fact]
    public void VersionsAndInstallPutTheFeedsWindowsBuildIntoTheLibrary()
    {
        using var web = StandIns.StartWeb();
        PublishDolphin(web, "5.0-21264");

        var versions = PluginRun.Run("versions", "Dolphin").Output;
        var (code, output, _) = PluginRun.Run("install", "Dolphin", "5.0-21264");

        Assert.StartsWith("5.0-21264\thttps://dolphin-emu.org/update/latest/beta/5.0-21264/", versions);
        Assert.Equal(0, code);
        Assert.Contains("Installed Dolphin 5.0-21264", output);
        Assert.True(File.Exists(Path.Combine(PluginRun.EmulatorFolder("Dolphin"), "DolphinTool.exe")));
        Assert.True(File.Exists(Path.Combine(PluginRun.EmulatorFolder("Dolphin"), "portable.txt")));
        // Starting again reloads the library from disk, so the emulator record that install saved
        // is visible in DataManager.
        Unbroken.ValtaLor.Program.Start();
        var emulator = Assert.Single(Unbroken.ValtaLor.Windows.Root.DataManager.Emulators.Values);
        Assert.Equal(Path.Combine("Emulators", "Dolphin", "Dolphin.exe"), emulator.ApplicationPath);
        // Sorting the platform names keeps the check independent of the order in which install
        // adds them.
        Assert.Equal(new[] { "Nintendo GameCube", "Nintendo Wii" }, emulator.Platforms.Select(p => p.Platform).Order());
    }

    [Fact]
    public void EmulatorsShowsTheLibrarysDolphinAndItsPlatforms()
    {
        var (emulator, _) = AddDolphinAndGame();

        var output = PluginRun.Run("emulators", "Nintendo Wii").Output;

        Assert.Contains($"Dolphin\tNintendo Wii: supported, recommended\n\t{emulator}\tDolphin\t", output);
        Assert.Contains("RetroArch\tNintendo Wii: not supported\n", output);
    }

    [Fact]
    public void UpdateInstallsANewerRevisionFromTheFeedOverTheEmulator()
    {
        var (emulator, _) = AddDolphinAndGame();
        using var web = StandIns.StartWeb();
        // Publishing a newer revision than the one AddDolphinAndGame recorded is what makes an
        // update available.
        PublishDolphin(web, "5.0-21460");

        var (code, output, _) = PluginRun.Run("update", emulator);

        Assert.Equal(0, code);
        Assert.Contains("Current version: 5.0-21264\nLatest version: 5.0-21460\nAn update is available.", output);
        Assert.Contains($"Updated Dolphin from 5.0-21264 to 5.0-21460: {emulator}", output);
        // A second update on the same emulator reports it is up to date, which shows the first run
        // recorded the new version.
        Assert.Contains("Up to date.", PluginRun.Run("update", emulator).Output);
    }

    [Fact]
    public void SaveStatesRestoredToTheAutoSlotAreFoundAgainAndRemoved()
    {
        var (_, game) = AddDolphinAndGame();
        var state = Path.Combine(Directory.CreateTempSubdirectory("valtalor-save-").FullName, "state.sav");
        File.WriteAllText(state, "state");

        // Slot -1 is the auto slot; the listing below shows it as "slot -1" and the file as
        // GZLE01.s-01 in StateSaves.
        Assert.Equal(0, PluginRun.Run("restore-save", game, state, "-1").Code);
        var listed = PluginRun.Run("saves", game).Output;

        Assert.Contains($"1\tstate, slot -1\tMy Save State\t{Path.Combine(PluginRun.EmulatorFolder("Dolphin"), "User", "StateSaves", "GZLE01.s-01")}", listed);
        Assert.Equal(0, PluginRun.Run("remove-save", game, "1").Code);
        Assert.Equal(string.Empty, PluginRun.Run("saves", game).Output);
    }

    [Fact]
    public void AchievementsAndPrepareWriteTheCredentialsIntoThePortableSettings()
    {
        var (emulator, game) = AddDolphinAndGame();
        var settings = Path.Combine(PluginRun.EmulatorFolder("Dolphin"), "User", "Config", "RetroAchievements.ini");

        Assert.Contains("RetroAchievements enabled, user alice", PluginRun.Run("achievements", emulator, "alice", "token1").Output);
        Assert.Contains("HardcoreEnabled = False", File.ReadAllLines(settings));

        // Prepare prints the command line and replaces the credentials that achievements wrote
        // earlier with bob's.
        Assert.Equal("-b -e", PluginRun.Run("prepare", game, "bob", "token2").Output.Trim());
        Assert.Contains("Username = bob", File.ReadAllLines(settings));
        Assert.Contains("ApiToken = token2", File.ReadAllLines(settings));
    }

    /// <summary>
    /// Without portable.txt the settings are in the user's Documents folder, wherever that folder is
    /// redirected: here through the user's XDG settings.
    /// </summary>
    [Fact]
    public void AchievementsWriteANonPortableInstallsSettingsIntoTheRedirectedDocumentsFolder()
    {
        var emulator = PluginRun.AddEmulator("Dolphin.exe", "Dolphin", "5.0-21264", "Nintendo GameCube", "-b -e");
        var home = Directory.CreateTempSubdirectory("valtalor-home-").FullName;
        var documents = Directory.CreateDirectory(Path.Combine(home, "Files")).FullName;
        // This settings file maps the Documents folder to $HOME/Files.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(home, ".config")).FullName, "user-dirs.dirs"), "XDG_DOCUMENTS_DIR=\"$HOME/Files\"\n");
        // The environment is process-wide, so the old values are kept and restored in finally even
        // when an assertion fails.
        var variables = new[] { "HOME", "XDG_CONFIG_HOME" }.ToDictionary(name => name, Environment.GetEnvironmentVariable);
        Environment.SetEnvironmentVariable("HOME", home);
        // Clearing XDG_CONFIG_HOME makes the lookup fall back to $HOME/.config, where the file
        // above is.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        try
        {
            Assert.Contains("RetroAchievements enabled, user alice", PluginRun.Run("achievements", emulator, "alice", "token1").Output);
            Assert.Contains("Username = alice", File.ReadAllLines(Path.Combine(documents, "Dolphin Emulator", "Config", "RetroAchievements.ini")));
        }
        finally
        {
            foreach (var (name, value) in variables)
                Environment.SetEnvironmentVariable(name, value);
            Directory.Delete(home, true);
        }
    }

    /// <summary>
    /// A Wii disc's save takes the place of its title's data folder; a copy that fails partway
    /// leaves the save that was there.
    /// </summary>
    [Fact]
    public void WiiSaveRestoreReplacesTheDataFolderAndKeepsItWhenTheCopyFails()
    {
        var emulator = PluginRun.AddEmulator("Dolphin.exe", "Dolphin", "5.0-21264", "Nintendo Wii", "-b -e");
        var data = Path.Combine(PluginRun.EmulatorFolder("Dolphin"), "User", "Wii", "title", "00010000", "52535045", "data");
        // stale.bin marks the content that was in the title's data folder before the restore.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(data).FullName, "stale.bin"), "stale");
        var game = PluginRun.AddGame("Sports.iso", "Nintendo Wii", emulator, "RSPE01 disc image");
        var save = Directory.CreateTempSubdirectory("valtalor-save-").FullName;
        File.WriteAllText(Path.Combine(save, "banner.bin"), "saved");

        Assert.Equal(0, PluginRun.Run("restore-save", game, save).Code);
        // Only banner.bin is left, so the restore replaced the folder's content rather than
        // merging into it.
        Assert.Equal(["banner.bin"], Directory.GetFiles(data).Select(Path.GetFileName));

        // A link to a missing file can't be copied.
        var broken = Directory.CreateTempSubdirectory("valtalor-save-").FullName;
        File.WriteAllText(Path.Combine(broken, "other.bin"), "other");
        // A symbolic link whose target is missing makes the copy fail partway, so the restore
        // exits with 1.
        File.CreateSymbolicLink(Path.Combine(broken, "gone.bin"), Path.Combine(broken, "missing"));
        Assert.Equal(1, PluginRun.Run("restore-save", game, broken).Code);
        Assert.Equal(["banner.bin"], Directory.GetFiles(data).Select(Path.GetFileName));
        // The earlier save's content is unchanged, so the failed copy left the data folder as it
        // was.
        Assert.Equal("saved", File.ReadAllText(Path.Combine(data, "banner.bin")));
    }
}
