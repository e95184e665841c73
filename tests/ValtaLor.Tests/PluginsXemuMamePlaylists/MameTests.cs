/*
 * These tests drive the MAME plug-in's versions, install, emulators and update commands through
 * PluginRun.Run. The releases they need are files placed under the folder of the web run from
 * StandIns.StartWeb, which PublishMame fills. After an install, Program.Start runs before
 * Root.DataManager is read, so the checks see the library as the program loads it. The Collection
 * attribute puts these tests in one xUnit collection with the other web tests, so they never run
 * in parallel with them.
 */
using Unbroken.ValtaLor.Windows;
using Unbroken.ValtaLor.Windows.Data;
using ValtaLor.Tests.Plugins;
using ValtaLor.Tests.Support;

namespace ValtaLor.Tests.PluginsXemuMamePlaylists;

/// <summary>
/// The MAME plug-in's jobs through the program's commands, against the GitHub tags and releases
/// that the web stand-in builds from the release folders each test makes; its platforms come from
/// the shipped database's MAME rows (Arcade, Nintendo Entertainment System, Sega Genesis).
/// </summary>
[Collection(StandIns.Web)]
public class MameTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so PluginRun.Reset runs before each one.
    /// </summary>
    public MameTests() => PluginRun.Reset();

    /// <summary>A release whose Windows 64-bit archive holds mame.exe reporting the version; a source and an Arm build beside it.</summary>
    private static void PublishMame(StandIns.WebRun web, int version)
    {
        // For version 264 the program reports "0.264" and the release folder is "mame0264". Only
        // "mame0264b_64bit.7z" is a real archive holding mame.exe; the arm64 and "s" zips hold
        // plain text beside it.
        var source = StandIns.CopyProgram("mame.exe", Directory.CreateTempSubdirectory("valtalor-mame-").FullName, $"0.{version}");
        StandIns.Archive(Path.Combine(web.Folder, $"github.com/mamedev/mame/mame0{version}/mame0{version}b_64bit.7z"), source);
        web.Put($"github.com/mamedev/mame/mame0{version}/mame0{version}b_arm64.zip", "arm build");
        web.Put($"github.com/mamedev/mame/mame0{version}/mame0{version}s.zip", "source");
        // The temporary copy is no longer needed once it is archived into the web folder.
        Directory.Delete(source, true);
    }

    /// <summary>
    /// Single throws unless exactly one library emulator has this path, so every lookup also checks
    /// that no duplicate entry was made.
    /// </summary>
    private static Emulator InstalledEmulator(string applicationPath) => Root.DataManager.Emulators.Values.Single(e => e.ApplicationPath == applicationPath);

    [Fact]
    public void VersionsListTheTagsDownFromTheLatest_AndInstallPutsItIntoTheLibraryClaimingItsGames()
    {
        using var web = StandIns.StartWeb();
        PublishMame(web, 264);
        Root.DataManager.AddNewPlatform("Arcade");
        // A game whose EmulatorId is the empty Guid string should be handed to the new emulator,
        // while the game set to "another emulator" must keep it (checked on the last line).
        var claimed = PluginRun.AddGame("pacman.zip", "Arcade", Guid.Empty.ToString());
        var kept = PluginRun.AddGame("galaga.zip", "Arcade", "another emulator");

        // Each output line is tab-separated id, label and an empty third field; the split drops
        // the trailing empty entry.
        var versions = PluginRun.Run("versions", "MAME").Output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        var (code, output, _) = PluginRun.Run("install", "MAME", "mame0264", "Arcade");

        // Only mame0264 was published, yet the list goes on past it: mame0264, then mame0263, down
        // to mame0162 as the last entry.
        Assert.Equal(["mame0264\tmame0264\t", "mame0263\tmame0263\t"], versions[..2]);
        Assert.Equal("mame0162\tmame0162\t", versions[^1]);
        Assert.Equal(0, code);
        Assert.Contains("Installed MAME 0.264 mame0264", output);
        Unbroken.ValtaLor.Program.Start();
        var emulator = InstalledEmulator(Path.Combine("Emulators", "MAME 0.264", "mame.exe"));
        // All three database platforms are added, though the command asked only for Arcade.
        Assert.Equal(["Arcade", "Nintendo Entertainment System", "Sega Genesis"], emulator.Platforms.Select(p => p.Platform).Order());
        Assert.Equal("-skip_gameinfo", emulator.Platforms.Single(p => p.Platform == "Arcade").CommandLine);
        Assert.Equal((emulator.Id, "another emulator"), (Root.DataManager.Games[claimed].EmulatorId, Root.DataManager.Games[kept].EmulatorId));
    }

    [Fact]
    public void EmulatorsAndUpdate_ShowTheLibrarysMameAndTheVersionItReports()
    {
        // AddEmulator returns the new emulator's id, which the update command takes and the
        // emulators output prints.
        var emulator = PluginRun.AddEmulator("mame.exe", "MAME 0.264", "0.264", "Arcade", "-skip_gameinfo");

        // The platform is given in upper case and echoed back as given, so the match ignores case.
        var emulators = PluginRun.Run("emulators", "ARCADE").Output;
        var update = PluginRun.Run("update", emulator).Output;

        Assert.Contains($"MAME\tARCADE: supported, recommended\n\t{emulator}\tMAME 0.264\t", emulators);
        Assert.Contains("Xemu\tARCADE: not supported\n", emulators);
        Assert.Contains("Current version: mame0264\n", update);
    }

    [Fact]
    public void InstallTakesEachDatabasePlatformsOwnDefault_AndAddsTheRequestedPlatformOnce()
    {
        using var web = StandIns.StartWeb();
        PublishMame(web, 264);
        // Another emulator already holds the third database platform, with its own command line.
        PluginRun.AddEmulator("retroarch.exe", "RetroArch", "1.19.1", "Sega Genesis", "-L cores\\genesis_plus_gx_libretro.dll");

        Assert.Equal(0, PluginRun.Run("install", "MAME", "mame0264", "Nintendo Entertainment System").Code);
        // This second install asks for a platform that is not among the database rows.
        Assert.Equal(0, PluginRun.Run("install", "MAME", "mame0264", "Commodore 64").Code);

        Unbroken.ValtaLor.Program.Start();
        var first = InstalledEmulator(Path.Combine("Emulators", "MAME 0.264", "mame.exe"));
        Assert.Equal(["Arcade", "Nintendo Entertainment System", "Sega Genesis"], first.Platforms.Select(p => p.Platform).Order());
        // Only two of the three platforms end up default for MAME, because another emulator is
        // already set up for the third.
        Assert.Equal(["Arcade", "Nintendo Entertainment System"], first.Platforms.Where(p => p.IsDefault).Select(p => p.Platform).Order());
        // A second install of the same version goes to a new folder; a platform the database lacks is added.
        var second = InstalledEmulator(Path.Combine("Emulators", "MAME 0.264 (1)", "mame.exe"));
        // The requested platform is added after the database platforms, so it comes last.
        Assert.Equal("Commodore 64", second.Platforms.Last().Platform);
    }

    [Fact]
    public void InstallFailsWhenTheReleaseHasNoWindows64BitBuild()
    {
        using var web = StandIns.StartWeb();
        // Only the source zip is published, so the release has no 64-bit Windows archive.
        web.Put("github.com/mamedev/mame/mame0265/mame0265s.zip", "source");

        var (code, _, error) = PluginRun.Run("install", "MAME", "mame0265");

        Assert.Equal(1, code);
        Assert.Contains("Could not locate a compatible 64-bit Windows MAME download from GitHub.", error);
        // A failed install must leave no emulator folder behind.
        Assert.False(Directory.Exists(PluginRun.EmulatorFolder("MAME 0.265")));
    }
}
