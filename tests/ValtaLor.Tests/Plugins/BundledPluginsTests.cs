/*
 * Checks that starting the program loads plug-ins from both the system folder and the user folder,
 * with Xemu moved to the user folder and RetroArch present in both, and that each emulator plug-in
 * is created only once.
 */
using ValtaLor.Tests.Support;

namespace ValtaLor.Tests.Plugins;

[Collection(StandIns.Web)]
public class BundledPluginsTests
{
    [Fact]
    public void TheStartLoadsBothPluginFolders_CreatingEachPluginOnce()
    {
        PluginRun.Reset();
        var (system, user) = (Path.Combine(PluginRun.Root, "System", "Plugins"), Path.Combine(PluginRun.Root, "Plugins"));
        Directory.CreateDirectory(user);
        Directory.Move(Path.Combine(system, "Xemu"), Path.Combine(user, "Xemu"));
        // RetroArch now exists in both folders, and the assertion below requires it to appear only
        // once.
        Unbroken.ValtaLor.Paths.CopyFolder(Path.Combine(system, "RetroArch"), Path.Combine(user, "RetroArch"));

        Unbroken.ValtaLor.Program.Start();

        Assert.Equal(["Dolphin", "MAME", "RetroArch", "Xemu"], Unbroken.ValtaLor.Windows.Plugins.BundledPlugins.EmulatorPlugins.Select(p => p.EmulatorName).Order());
        Assert.Single(Unbroken.ValtaLor.Windows.Plugins.BundledPlugins.PlaylistProviders);
    }
}
