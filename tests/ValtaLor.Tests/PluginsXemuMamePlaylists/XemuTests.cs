/*
 * These tests drive the Xemu plug-in through the versions, install, emulators, update and bios
 * commands, and also call XemuPlugin.GetBiosFilesForPlatform directly. Release archives and the
 * HDD image are placed under the web run's folder. Install and bios both write xemu.toml and fetch
 * the HDD image into the saves folder. The bios work picks files by the names present in the bios
 * folder and drops config entries whose files are gone.
 */
using Unbroken.ValtaLor.Windows.Xemu;
using ValtaLor.Tests.Plugins;
using ValtaLor.Tests.Support;

namespace ValtaLor.Tests.PluginsXemuMamePlaylists;

/// <summary>
/// The Xemu plug-in's jobs through the program's commands, against the GitHub releases that the web
/// stand-in builds from the release folders each test makes.
/// </summary>
[Collection(StandIns.Web)]
public class XemuTests
{
    /// <summary>
    /// The fresh instance per test means PluginRun.Reset runs before every test.
    /// </summary>
    public XemuTests() => PluginRun.Reset();

    [Fact]
    public void VersionsOfferTheLatestWindowsBuild_AndInstallPutsItIntoTheLibraryWithItsConfigAndHddImage()
    {
        using var web = StandIns.StartWeb();
        var source = StandIns.CopyProgram("xemu.exe", Directory.CreateTempSubdirectory("valtalor-xemu-").FullName);
        // Only this x86_64 zip holds xemu.exe; the dbg build and the older release hold plain
        // text.
        StandIns.Archive(Path.Combine(web.Folder, "github.com/xemu-project/xemu/v0.8.5/xemu-v0.8.5-windows-x86_64.zip"), source);
        web.Put("github.com/xemu-project/xemu/v0.8.5/xemu-v0.8.5-dbg-windows-x86_64.zip", "debug build");
        web.Put("github.com/xemu-project/xemu/v0.8.4/xemu-v0.8.4-windows-x86_64.zip", "older release");
        // The HDD image comes from a separate dashboard repository and is stored under "saves" on
        // install.
        web.Put("github.com/xemu-project/xemu-dashboard/v1.0/xbox_hdd.qcow2", "qcow2");

        Unbroken.ValtaLor.Windows.Root.DataManager.AddNewPlatform("Microsoft Xbox");
        // Only the game on the plug-in's platform gets the new emulator; the other unassigned game
        // stays at the empty Guid.
        var xboxGame = PluginRun.AddGame("Halo.iso", "Microsoft Xbox", Guid.Empty.ToString());
        var snesGame = PluginRun.AddGame("Mario.sfc", "Super Nintendo Entertainment System", Guid.Empty.ToString());

        // One line only: label, download URL and an empty field. The debug build and the older
        // release are not offered.
        var versions = PluginRun.Run("versions", "Xemu").Output;
        var (code, output, _) = PluginRun.Run("install", "Xemu", "0.8.5");

        Assert.Equal("0.8.5\thttps://github.com/xemu-project/xemu/releases/download/v0.8.5/xemu-v0.8.5-windows-x86_64.zip\t\n", versions);
        Assert.Equal(0, code);
        Assert.Contains("Installed Xemu 0.8.5", output);
        // Install also downloads the HDD image and writes xemu.toml with the welcome screen turned
        // off.
        Assert.Equal("qcow2", File.ReadAllText(Path.Combine(PluginRun.EmulatorFolder("Xemu"), "saves", "xbox_hdd.qcow2")));
        Assert.Contains("show_welcome = false", File.ReadAllText(Path.Combine(PluginRun.EmulatorFolder("Xemu"), "xemu.toml")));
        Unbroken.ValtaLor.Program.Start();
        var emulator = Assert.Single(Unbroken.ValtaLor.Windows.Root.DataManager.Emulators.Values);
        // The folder is "Xemu", with no version in its name, and the command line ends with the
        // DVD path option.
        Assert.Equal((Path.Combine("Emulators", "Xemu", "xemu.exe"), "-full-screen -dvd_path"), (emulator.ApplicationPath, emulator.CommandLine));
        Assert.Equal("Microsoft Xbox", Assert.Single(emulator.Platforms, p => p.IsDefault).Platform);
        Assert.Equal(emulator.Id, Unbroken.ValtaLor.Windows.Root.DataManager.Games[xboxGame].EmulatorId);
        Assert.Equal(Guid.Empty.ToString(), Unbroken.ValtaLor.Windows.Root.DataManager.Games[snesGame].EmulatorId);
        Directory.Delete(source, true);
    }

    [Fact]
    public void EmulatorsShowTheLibrarysXemu_AndUpdateInstallsTheLatestReleaseOverIt()
    {
        // The library holds 0.8.5 while the web run publishes 0.8.6.
        var emulator = PluginRun.AddEmulator("xemu.exe", "Xemu", "0.8.5", "Microsoft Xbox", "-full-screen -dvd_path");
        using var web = StandIns.StartWeb();
        var source = StandIns.CopyProgram("xemu.exe", Directory.CreateTempSubdirectory("valtalor-xemu-").FullName, "0.8.6");
        StandIns.Archive(Path.Combine(web.Folder, "github.com/xemu-project/xemu/v0.8.6/xemu-v0.8.6-windows-x86_64.zip"), source);

        // The platform is given in lower case and echoed back as given.
        var emulators = PluginRun.Run("emulators", "microsoft xbox").Output;
        var (code, update, _) = PluginRun.Run("update", emulator);

        Assert.Contains($"Xemu\tmicrosoft xbox: supported, recommended\n\t{emulator}\tXemu\t", emulators);
        Assert.Contains("MAME\tmicrosoft xbox: not supported\n", emulators);
        Assert.Equal(0, code);
        // The update unpacks 0.8.6 over the existing folder (version.txt now reads 0.8.6), and the
        // library keeps a single emulator with the same id.
        Assert.Contains("Latest version: 0.8.6\nAn update is available.", update);
        Assert.Contains($": {emulator}\t", update);
        Assert.Equal("0.8.6", File.ReadAllText(Path.Combine(PluginRun.EmulatorFolder("Xemu"), "version.txt")).Trim());
        Unbroken.ValtaLor.Program.Start();
        Assert.Equal(emulator, Assert.Single(Unbroken.ValtaLor.Windows.Root.DataManager.Emulators.Values).Id);
        Directory.Delete(source, true);
    }

    [Fact]
    public void BiosWritesTheConfigFromTheFilesPresent_AndFetchesTheHddImage()
    {
        var emulator = PluginRun.AddEmulator("xemu.exe", "Xemu", "0.8.5", "Microsoft Xbox", "-full-screen -dvd_path");
        var folder = PluginRun.EmulatorFolder("Xemu");
        using var web = StandIns.StartWeb();
        web.Put("github.com/xemu-project/xemu-dashboard/v1.0/xbox_hdd.qcow2", "qcow2");
        // The files are empty, so only their names decide what goes into the config.
        Directory.CreateDirectory(Path.Combine(folder, "bios"));
        foreach (var file in new[] { "mcpx_1.0.bin", "bios_retail_4627.bin", "complex_4627.bin" })
            File.WriteAllText(Path.Combine(folder, "bios", file), string.Empty);

        var (code, output, _) = PluginRun.Run("bios", emulator, "Microsoft Xbox");

        Assert.Equal(0, code);
        // Each line holds the relative path, required or optional, a hash, a description and a
        // trailing field; the boot ROM line comes first.
        Assert.StartsWith("bios/mcpx_1.0.bin\trequired\td49c52a4102f6df7bcf8d0617ac475ed\tBoot ROM\t", output);
        Assert.Contains("saves/xbox_hdd.qcow2\toptional\t\tHDD Image\t", output);
        // Seven entries are listed whichever files are present; the direct call further down also
        // gets seven with only two files present.
        Assert.Equal(7, output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length);
        Assert.Equal("qcow2", File.ReadAllText(Path.Combine(folder, "saves", "xbox_hdd.qcow2")));
        // The flash ROM is complex_4627.bin, although bios_retail_4627.bin is also present. The
        // eeprom path is written even though no eeprom.bin exists, and every path is the folder
        // plus forward-slash parts.
        Assert.Equal(["[general]", "show_welcome = false", "", "[sys.files]",
            $"flashrom_path = '{folder}/bios/complex_4627.bin'",
            $"bootrom_path = '{folder}/bios/mcpx_1.0.bin'",
            $"hdd_path = '{folder}/saves/xbox_hdd.qcow2'",
            $"eeprom_path = '{folder}/eeprom.bin'"], File.ReadAllLines(Path.Combine(folder, "xemu.toml")));
    }

    [Fact]
    public void BiosRepairsStalePaths_WithoutRefetching_AndOnlyForTheXbox()
    {
        using var web = StandIns.StartWeb();
        var folder = Directory.CreateTempSubdirectory("valtalor-xemu-").FullName;
        // Every entry points at a missing file, apart from a commented-out line that must survive
        // untouched.
        File.WriteAllLines(Path.Combine(folder, "xemu.toml"), ["[sys.files]", "hdd_path = 'gone.qcow2'", "bootrom_path = 'gone.bin'",
            "flashrom_path = 'gone.bin'", "# hdd_path = 'kept'"]);
        Directory.CreateDirectory(Path.Combine(folder, "bios"));
        // There are two flash candidates, debug and retail, and no boot ROM file, so bootrom_path
        // has nothing to point at.
        File.WriteAllText(Path.Combine(folder, "bios", "xbox-4627_debug.bin"), "");
        File.WriteAllText(Path.Combine(folder, "bios", "bios_retail_4627.bin"), "");
        var plugin = new XemuPlugin();

        // Another platform gets an empty list.
        Assert.Empty(plugin.GetBiosFilesForPlatform(Path.Combine(folder, "xemu.exe"), "Sony Playstation", ""));
        Assert.Equal(7, plugin.GetBiosFilesForPlatform(Path.Combine(folder, "xemu.exe"), "Microsoft Xbox", "").Count());

        // The stale hdd_path and bootrom_path lines are dropped, flashrom_path is rewritten to the
        // retail file, and the comment is kept. No [general] section is added here.
        Assert.Equal(["[sys.files]", $"flashrom_path = '{folder}/bios/bios_retail_4627.bin'", "# hdd_path = 'kept'"],
            File.ReadAllLines(Path.Combine(folder, "xemu.toml")));
        // No HDD image is downloaded, although the web run is up.
        Assert.False(File.Exists(Path.Combine(folder, "saves", "xbox_hdd.qcow2")));
        Directory.Delete(folder, true);
    }
}
