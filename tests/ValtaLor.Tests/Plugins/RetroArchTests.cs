using Unbroken.ValtaLor.Plugins;
using ValtaLor.Tests.Support;

namespace ValtaLor.Tests.Plugins;

/// <summary>
/// The RetroArch plug-in's jobs through the program's commands, against buildbot downloads that the
/// web stand-in serves from archives each test makes.
/// </summary>
[Collection(StandIns.Web)]
public class RetroArchTests
{
    /// <summary>
    /// The PlayStation command line loads the mednafen core from the cores folder; install and
    /// prepare are expected to keep it exactly as written.
    /// </summary>
    private const string PsxCommandLine = "-L \"cores\\mednafen_psx_hw_libretro.dll\"";

    /// <summary>
    /// Save and state paths start with ":", which RetroArch resolves against its own folder; the
    /// saves test finds files in the saves and states folders beside retroarch.exe.
    /// </summary>
    private const string Config = "savefile_directory = \":\\saves\"\nsavestate_directory = \":\\states\"\n";

    public RetroArchTests() => PluginRun.Reset();

    /// <summary>RetroArch and its cores for a version, as the buildbot serves them.</summary>
    private static void PublishRetroArch(StandIns.WebRun web, string version, params string[] cores)
    {
        // RetroArch and its cores are staged separately because the buildbot serves them as two
        // archives.
        var source = Directory.CreateTempSubdirectory("valtalor-retroarch-").FullName;
        // The version is passed along so the program reports it, and GetCurrentVersion reads it
        // back from the installed exe.
        StandIns.CopyProgram("retroarch.exe", Path.Combine(source, "app", "RetroArch-Win64"), version);
        File.WriteAllText(Path.Combine(source, "app", "RetroArch-Win64", "retroarch.cfg"), Config);
        var coresFolder = Directory.CreateDirectory(Path.Combine(source, "cores", "RetroArch-Win64", "cores")).FullName;
        foreach (var core in cores)
            File.WriteAllText(Path.Combine(coresFolder, core + ".dll"), core);
        var folder = Path.Combine(web.Folder, "buildbot.libretro.com", "stable", version, "windows", "x86_64");
        StandIns.Archive(Path.Combine(folder, "RetroArch.7z"), Path.Combine(source, "app"));
        StandIns.Archive(Path.Combine(folder, "RetroArch_cores.7z"), Path.Combine(source, "cores"));
        Directory.Delete(source, true);
    }

    /// <summary>
    /// Adds a library RetroArch for the PlayStation with the same config the published builds ship;
    /// restore-save depends on that file to find its folders.
    /// </summary>
    private static string AddRetroArch(string version = "1.19.1")
    {
        var id = PluginRun.AddEmulator("retroarch.exe", "RetroArch", version, "Sony Playstation", PsxCommandLine);
        File.WriteAllText(Path.Combine(PluginRun.EmulatorFolder("RetroArch"), "retroarch.cfg"), Config);
        return id;
    }

    /// <summary>
    /// Picks the RetroArch plug-in instance directly, for checks that call it without going through
    /// a command.
    /// </summary>
    private static EmulatorPlugin Plugin => Unbroken.ValtaLor.Windows.Plugins.BundledPlugins.EmulatorPlugins.Single(p => p.EmulatorName == "RetroArch");

    [Fact]
    public void VersionsListsTheNewestBuildbotReleaseByVersionOrder()
    {
        using var web = StandIns.StartWeb();
        // 1.9.0 sorts after 1.19.1 as a string but before it as a version, so this pair shows
        // which order is used.
        PublishRetroArch(web, "1.9.0");
        PublishRetroArch(web, "1.19.1");

        var (code, output, _) = PluginRun.Run("versions", "RetroArch");

        Assert.Equal(0, code);
        // The newest release comes first, as the version, a tab, and the version again.
        Assert.StartsWith("1.19.1\t1.19.1", output);
    }

    [Fact]
    public void InstallPutsRetroArchWithItsCoresIntoTheSavedLibrary()
    {
        using var web = StandIns.StartWeb();
        PublishRetroArch(web, "1.19.1", "mednafen_psx_hw_libretro");

        // The platform argument lets the install fill in that platform's command line from the
        // database.
        var (code, output, _) = PluginRun.Run("install", "RetroArch", "1.19.1", "Sony Playstation");

        Assert.Equal(0, code);
        Assert.Contains("Installed RetroArch 1.19.1", output);
        Assert.True(File.Exists(Path.Combine(PluginRun.EmulatorFolder("RetroArch"), "retroarch.exe")));
        Assert.True(File.Exists(Path.Combine(PluginRun.EmulatorFolder("RetroArch"), "cores", "mednafen_psx_hw_libretro.dll")));
        Unbroken.ValtaLor.Program.Start();
        var emulator = Assert.Single(Unbroken.ValtaLor.Windows.Root.DataManager.Emulators.Values);
        Assert.Equal(Path.Combine("Emulators", "RetroArch", "retroarch.exe"), emulator.ApplicationPath);
        Assert.Equal(PsxCommandLine, emulator.Platforms.Single(p => p.Platform == "Sony Playstation").CommandLine);
        // The database's default scripts for RetroArch, kept through the saved library.
        Assert.Equal(("Send p", "Send {F2}", "Send {Esc}\nSleep 200\nSend {Esc}", ""),
            (emulator.PauseAutoHotkeyScript, emulator.SaveStateAutoHotkeyScript, emulator.ExitAutoHotkeyScript, emulator.SwapDiscsAutoHotkeyScript));
    }

    [Fact]
    public void UpdateComparesTheInstalledVersionWithTheNewestRelease()
    {
        var id = AddRetroArch("1.19.1");
        using var web = StandIns.StartWeb();
        PublishRetroArch(web, "1.19.1");
        // The same version on the buildbot as in the library means nothing to update.
        Assert.Contains("Up to date.", PluginRun.Run("update", id).Output);

        PublishRetroArch(web, "1.20.0");
        var (code, output, _) = PluginRun.Run("update", id);

        Assert.Equal(0, code);
        Assert.Contains("Current version: 1.19.1\nLatest version: 1.20.0\nAn update is available.", output);
        Assert.Contains($"Updated RetroArch from 1.19.1 to 1.20.0: {id}", output);
        Assert.Contains("Up to date.", PluginRun.Run("update", id).Output);
        Unbroken.ValtaLor.Program.Start();
        // The update keeps the emulator's library Id rather than adding a second entry.
        Assert.Equal(id, Assert.Single(Unbroken.ValtaLor.Windows.Root.DataManager.Emulators.Values).Id);
    }

    [Fact]
    public void ACommandWithTooFewArgumentsPrintsTheUsage()
    {
        // "bios" without its platform argument exits with 2 and prints usage to stderr, and that
        // usage text begins with the emulators command.
        var (code, _, error) = PluginRun.Run("bios", AddRetroArch());

        Assert.Equal(2, code);
        Assert.StartsWith("Usage: ValtaLor emulators [platform]", error);
    }

    [Theory]
    [InlineData("1.9.0 (Git 8a2b3c4)", "1.9.0")]
    public void CurrentVersionIsTheVersionLinesFirstWord(string versionLine, string expected)
    {
        AddRetroArch(versionLine);

        Assert.Equal(expected, Plugin.GetCurrentVersion(Path.Combine(PluginRun.EmulatorFolder("RetroArch"), "retroarch.exe")));
    }

    [Fact]
    public void BiosListsTheCoresFilesFromTheRequirementsResource()
    {
        var id = AddRetroArch();

        var (code, output, _) = PluginRun.Run("bios", id, "Sony Playstation");

        Assert.Equal(0, code);
        // Each line gives the path, whether it is needed, an MD5, a name and a group; three
        // non-empty lines come back for this core.
        Assert.Contains("system/scph5501.bin\toptional\t490f666e1afb15b7362b406ed1cea246\tPlayStation BIOS (USA)\tPlayStation BIOS (one required)", output);
        Assert.Equal(3, output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
    }

    [Fact]
    public void CoresListsTheInstalledCoresAndSuggestsTheDatabasesCoreForAPlatform()
    {
        var id = AddRetroArch();
        var cores = Directory.CreateDirectory(Path.Combine(PluginRun.EmulatorFolder("RetroArch"), "cores")).FullName;
        File.WriteAllText(Path.Combine(cores, "snes9x_libretro.dll"), "core");

        // Without a platform, only the installed core files are listed, named without .dll.
        Assert.Equal("snes9x_libretro", PluginRun.Run("cores", id).Output.Trim());
        // With a platform, the database's core for it is suggested even though it is not
        // installed.
        Assert.Equal("mednafen_psx_hw_libretro", PluginRun.Run("cores", id, "Sony Playstation").Output.Trim());
    }

    [Fact]
    public void ImportActionDownloadCoresFetchesTheMissingCoresOfTheImportedGames()
    {
        var id = AddRetroArch();
        var game = PluginRun.AddGame("Crash (USA).cue", "Sony Playstation", id);
        using var web = StandIns.StartWeb();
        PublishRetroArch(web, "1.19.1", "mednafen_psx_hw_libretro");

        // The import action receives the game ids and downloads the cores that their platforms
        // need and that are not yet installed.
        var (code, output, _) = PluginRun.Run("import", id, "DownloadCores", game);

        Assert.Equal(0, code);
        Assert.Contains("done for 1 game(s)", output);
        Assert.True(File.Exists(Path.Combine(PluginRun.EmulatorFolder("RetroArch"), "cores", "mednafen_psx_hw_libretro.dll")));
    }

    [Fact]
    public void SavesAreRestoredFoundAndRemovedInTheConfiguredFolders()
    {
        var game = PluginRun.AddGame("Crash (USA).cue", "Sony Playstation", AddRetroArch());
        var save = Path.Combine(Directory.CreateTempSubdirectory("valtalor-save-").FullName, "backup.srm");
        File.WriteAllText(save, "save");

        // Without a slot the file is restored as the game's save; with slot -1 it becomes the
        // automatic state.
        Assert.Equal(0, PluginRun.Run("restore-save", game, save).Code);
        Assert.Equal(0, PluginRun.Run("restore-save", game, save, "-1").Code);
        // A file for a different title that shares the name's beginning must not be picked up by
        // the name match.
        File.WriteAllText(Path.Combine(PluginRun.EmulatorFolder("RetroArch"), "saves", "Crash (USA) (Beta).mcr"), "another game's save");
        var listed = PluginRun.Run("saves", game).Output;
        Assert.DoesNotContain("(Beta)", listed);
        Assert.Contains($"1\tsave\tMy Save File\t{Path.Combine(PluginRun.EmulatorFolder("RetroArch"), "saves", "Crash (USA).srm")}", listed);
        Assert.Contains($"2\tstate, slot -1\tMy Save State\t{Path.Combine(PluginRun.EmulatorFolder("RetroArch"), "states", "Crash (USA).state.auto")}", listed);

        // Entry 1 is the save file; removing it deletes that file from disk.
        Assert.Equal(0, PluginRun.Run("remove-save", game, "1").Code);
        Assert.False(File.Exists(Path.Combine(PluginRun.EmulatorFolder("RetroArch"), "saves", "Crash (USA).srm")));
    }

    [Fact]
    public void RestoringASaveWithoutAConfigurationFails()
    {
        var game = PluginRun.AddGame("Crash (USA).cue", "Sony Playstation", AddRetroArch());
        // Without retroarch.cfg there is no configured folder, so restore-save fails with exit
        // code 1.
        File.Delete(Path.Combine(PluginRun.EmulatorFolder("RetroArch"), "retroarch.cfg"));
        var save = Path.Combine(Directory.CreateTempSubdirectory("valtalor-save-").FullName, "backup.srm");
        File.WriteAllText(save, "save");

        var (code, _, error) = PluginRun.Run("restore-save", game, save);

        Assert.Equal(1, code);
        Assert.Contains("Couldn't determine where to place this save!", error);
    }

    [Fact]
    public void AchievementsAndPrepareHandRetroArchTheCredentials()
    {
        var id = AddRetroArch();
        var game = PluginRun.AddGame("Crash (USA).cue", "Sony Playstation", id);

        // The trailing "hardcore" word switches hardcore mode on, which the output reports.
        var (code, output, _) = PluginRun.Run("achievements", id, "alice", "token1", "hardcore");
        Assert.Equal(0, code);
        Assert.Contains("RetroAchievements enabled, hardcore, user alice", output);

        // Prepare appends the plug-in's RetroAchievements config to the command line with
        // --appendconfig.
        var prepared = PluginRun.Run("prepare", game, "alice", "token1").Output.Trim();
        var config = Path.Combine(PluginRun.Root, "Plugins", "RetroArch ValtaLor Integration", "Config", "RetroAchievements.cfg");
        Assert.Equal($"{PsxCommandLine} --appendconfig \"{config}\"", prepared);
        // The hardcore word is kept on the library's emulator, so the launch keeps it on.
        Assert.Contains("cheevos_hardcore_mode_enable = \"true\"", File.ReadAllLines(config));
        // Without credentials, prepare prints the plain command line and appends nothing.
        Assert.Equal(PsxCommandLine, PluginRun.Run("prepare", game).Output.Trim());
    }
}
