using Unbroken.ValtaLor.Windows.Xemu;
using ValtaLor.Tests.Support;

namespace ValtaLor.Tests.PluginsXemuMamePlaylists;

[Collection(StandIns.Web)]
public class XemuTests
{
    [Fact]
    public void Versions_OfferTheLatestReleasesWindowsBuild_NotItsDebugBuild()
    {
        using var web = StandIns.StartWeb();
        web.Put("github.com/xemu-project/xemu/v0.8.4/xemu-v0.8.4-windows-x86_64.zip", "old");
        web.Put("github.com/xemu-project/xemu/v0.8.5/xemu-v0.8.5-dbg-windows-x86_64.zip", "debug");
        web.Put("github.com/xemu-project/xemu/v0.8.5/xemu-v0.8.5-windows-x86_64.zip", "zip");

        var version = Assert.Single(new XemuPlugin().GetInstallableVersions());

        Assert.Equal("0.8.5", version.Label);
        Assert.Equal("https://github.com/xemu-project/xemu/releases/download/v0.8.5/xemu-v0.8.5-windows-x86_64.zip", version.Identifier);
    }

    [Fact]
    public void Bios_WritesTheConfigFromTheFilesPresent_AndFetchesTheHddImage()
    {
        using var web = StandIns.StartWeb();
        web.Put("github.com/xemu-project/xemu-dashboard/v1.0/xbox_hdd.qcow2", "qcow2");
        var folder = Directory.CreateTempSubdirectory("valtalor-xemu-").FullName;
        File.WriteAllText(Path.Combine(folder, "xemu.exe"), "");
        Directory.CreateDirectory(Path.Combine(folder, "bios"));
        File.WriteAllText(Path.Combine(folder, "bios", "mcpx_1.0.bin"), "");
        File.WriteAllText(Path.Combine(folder, "bios", "bios_retail_4627.bin"), "");
        File.WriteAllText(Path.Combine(folder, "bios", "complex_4627.bin"), "");

        var files = new XemuPlugin().GetBiosFilesForPlatform(Path.Combine(folder, "xemu.exe"), " microsoft XBOX ", "").ToList();

        Assert.Equal("qcow2", File.ReadAllText(Path.Combine(folder, "saves", "xbox_hdd.qcow2")));
        var config = File.ReadAllLines(Path.Combine(folder, "xemu.toml"));
        Assert.Equal(["[general]", "show_welcome = false", "", "[sys.files]",
            $"flashrom_path = '{folder}/bios/complex_4627.bin'",
            $"bootrom_path = '{folder}/bios/mcpx_1.0.bin'",
            $"hdd_path = '{folder}/saves/xbox_hdd.qcow2'",
            $"eeprom_path = '{folder}/eeprom.bin'"], config);
        Assert.Equal(7, files.Count);
        Assert.Equal(("bios", "mcpx_1.0.bin", true), (files[0].Location, files[0].FileName, files[0].Required));
        Assert.Equal(("saves", "xbox_hdd.qcow2"), (files[1].Location, files[1].FileName));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void Bios_RepairsStalePaths_WithoutRefetching_AndOnlyForTheXbox()
    {
        using var web = StandIns.StartWeb();
        var folder = Directory.CreateTempSubdirectory("valtalor-xemu-").FullName;
        File.WriteAllLines(Path.Combine(folder, "xemu.toml"), ["[sys.files]", "hdd_path = 'gone.qcow2'", "bootrom_path = 'gone.bin'",
            "flashrom_path = 'gone.bin'", "# hdd_path = 'kept'"]);
        Directory.CreateDirectory(Path.Combine(folder, "bios"));
        File.WriteAllText(Path.Combine(folder, "bios", "xbox-4627_debug.bin"), "");
        File.WriteAllText(Path.Combine(folder, "bios", "bios_retail_4627.bin"), "");
        var plugin = new XemuPlugin();

        Assert.Empty(plugin.GetBiosFilesForPlatform(Path.Combine(folder, "xemu.exe"), "Sony Playstation", ""));
        Assert.Equal(7, plugin.GetBiosFilesForPlatform(Path.Combine(folder, "xemu.exe"), "Microsoft Xbox", "").Count());

        Assert.Equal(["[sys.files]", $"flashrom_path = '{folder}/bios/bios_retail_4627.bin'", "# hdd_path = 'kept'"],
            File.ReadAllLines(Path.Combine(folder, "xemu.toml")));
        Assert.False(File.Exists(Path.Combine(folder, "saves", "xbox_hdd.qcow2")));
        Directory.Delete(folder, true);
    }

    [Fact]
    public void SupportsOnlyTheXbox_IgnoringCase()
    {
        var plugin = new XemuPlugin();
        Assert.True(plugin.IsPlatformSupported("microsoft xbox").Supported);
        Assert.False(plugin.IsPlatformSupported("Microsoft Xbox 360").Supported);
    }
}
