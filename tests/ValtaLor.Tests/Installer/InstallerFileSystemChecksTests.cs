/*
 * Tests three of the installer's file-system jobs on an InstallerTestFiles root. The first is
 * migrating official plug-ins from Plugins into System/Plugins. The second is rebuilding the Vlc
 * plug-in cache by starting the media engine worker. The third is
 * DirectoryReplacementTransaction's retry and rollback. The cache tests inject a process starter
 * that runs a /bin/sh script, so they need a Unix shell. WriteMediaEngine lays out the worker and
 * a stale cache file for the check to act on.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using ValtaLor.Windows.Installer.Services.Dependencies;

namespace ValtaLor.Tests.Installer;

public class InstallerFileSystemChecksTests : IDisposable
{
    private readonly InstallerTestFiles _files = new();
    private readonly Progress<string> _progress = new();

    [Fact]
    public async Task OfficialPluginMigration_MovesTheNewestLegacyCopyIntoSystemPlugins()
    {
        // Takes the first official plug-in and writes two legacy copies with its id: 1.0.0 with
        // schema 0, and 1.2.0.
        var azahar = OfficialPluginMigrationCheck.OfficialPlugins[0];
        _files.WriteFolder(Path.Combine("Plugins", "Azahar old"), $$"""{ "PluginId": "{{azahar.PluginId}}", "Name": "Azahar", "InstalledVersion": "1.0.0", "schemaversion": 0 }""", "Azahar.dll");
        _files.WriteFolder(Path.Combine("Plugins", "Azahar new"), $$"""{ "PluginId": "{{azahar.PluginId}}", "Name": "Azahar", "InstalledVersion": "1.2.0" }""", "Azahar.dll");
        var check = new OfficialPluginMigrationCheck();
        Assert.False(await check.CheckAsync(_files.Root));

        Assert.Equal(InstallResult.Success, await check.InstallAsync(_files.Root, _progress));

        var migrated = Path.Combine(_files.Root, "System", "Plugins", azahar.Name);
        // The file's text is its source folder's path, which shows the 1.2.0 copy won.
        Assert.Equal(Path.Combine("Plugins", "Azahar new"), File.ReadAllText(Path.Combine(migrated, "Azahar.dll")));
        var manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(migrated, "manifest.json")))!.AsObject();
        // The migrated manifest is rewritten with SchemaVersion 1, the official name and
        // SourceKind ValtaLor, whatever the legacy manifest held.
        Assert.Equal((1, azahar.Name, "ValtaLor"), ((int)manifest["SchemaVersion"]!, (string)manifest["Name"]!, (string)manifest["SourceKind"]!));
        // Both legacy folders are removed, including the older one.
        Assert.Empty(Directory.GetDirectories(Path.Combine(_files.Root, "Plugins")));
        Assert.True(await check.CheckAsync(_files.Root));
    }

    [Fact]
    public async Task OfficialPluginMigration_IsDegradedWhenTheDestinationHoldsUnmanagedFiles()
    {
        var cemu = OfficialPluginMigrationCheck.OfficialPlugins[1];
        // The second official plug-in sits in a legacy folder as schema 1, and its destination
        // already holds a user file.
        _files.WriteFolder(Path.Combine("Plugins", "Cemu"), $$"""{ "PluginId": "{{cemu.PluginId}}", "Name": "Cemu", "InstalledVersion": "1.0.0", "SchemaVersion": 1 }""", "Cemu.dll");
        var destination = Path.Combine(_files.Root, "System", "Plugins", cemu.Name);
        Directory.CreateDirectory(destination);
        File.WriteAllText(Path.Combine(destination, "notes.txt"), "mine");

        // Unmanaged files at the destination make the migration report SuccessDegraded and leave
        // the legacy folder in place, rather than failing the install.
        Assert.Equal(InstallResult.SuccessDegraded, await new OfficialPluginMigrationCheck().InstallAsync(_files.Root, _progress));
        Assert.True(Directory.Exists(Path.Combine(_files.Root, "Plugins", "Cemu")));
    }

    /// <summary>
    /// Creates the worker executable under System/Software and the x64 plug-ins folder. It seeds
    /// plugins.dat with "stale" so a test can tell whether the cache was rebuilt or deleted.
    /// </summary>
    private (string VlcRoot, string CachePath) WriteMediaEngine()
    {
        var worker = Path.Combine(_files.Root, "System", "Software", "ValtaLor Media Engine", "ValtaLor.MediaEngine.exe");
        var vlcRoot = Path.Combine(_files.Root, "ThirdParty", "VLC", "x64");
        Directory.CreateDirectory(Path.GetDirectoryName(worker)!);
        Directory.CreateDirectory(Path.Combine(vlcRoot, "plugins"));
        File.WriteAllText(worker, "worker");
        var cachePath = Path.Combine(vlcRoot, "plugins", "plugins.dat");
        File.WriteAllText(cachePath, "stale");
        return (vlcRoot, cachePath);
    }

    /// <summary>
    /// Runs the script with /bin/sh -c. Process.Start can return null when no process is started.
    /// </summary>
    private static Process? Shell(string script) => Process.Start(new ProcessStartInfo("/bin/sh", ["-c", script]));

    [Fact]
    public async Task VlcPluginCache_RunsTheWorkerToRebuildTheCache()
    {
        var (vlcRoot, cachePath) = WriteMediaEngine();
        ProcessStartInfo? started = null;
        // The starter records the start info and runs a script that writes "fresh" only when the
        // file no longer contains "stale". A final "fresh" therefore shows the check removed the
        // old cache before starting the worker.
        var check = new VlcPluginCacheCheck(info =>
        {
            started = info;
            return Shell($"grep -q stale '{cachePath}' || printf fresh > '{cachePath}'");
        }, TimeSpan.FromSeconds(30));

        Assert.Equal(InstallResult.Success, await check.InstallAsync(_files.Root, _progress));

        // The worker gets the x64 root and the generate flag as separate arguments.
        Assert.Equal(["--vlc-root", vlcRoot, "--generate-vlc-plugin-cache"], started!.ArgumentList);
        Assert.Equal("fresh", File.ReadAllText(cachePath));
    }

    [Fact]
    public async Task VlcPluginCache_NeverFailsTheInstall_AndLeavesNoStaleCache()
    {
        var (_, cachePath) = WriteMediaEngine();

        // Exit code 3, a process that outlasts its 200 ms timeout, and a starter that returns null
        // all still give Success. After the failing run, the stale cache is gone.
        Assert.Equal(InstallResult.Success, await new VlcPluginCacheCheck(_ => Shell("exit 3"), TimeSpan.FromSeconds(30)).InstallAsync(_files.Root, _progress));
        Assert.False(File.Exists(cachePath));
        Assert.Equal(InstallResult.Success, await new VlcPluginCacheCheck(_ => Shell("sleep 30"), TimeSpan.FromMilliseconds(200)).InstallAsync(_files.Root, _progress));
        Assert.Equal(InstallResult.Success, await new VlcPluginCacheCheck(_ => null, TimeSpan.FromSeconds(1)).InstallAsync(_files.Root, _progress));
    }

    [Fact]
    public void Transaction_RetriesALockedMove_ThenRollsBackWhenNotCompleted()
    {
        var destination = Path.Combine(_files.Root, "Target");
        Directory.CreateDirectory(destination);
        File.WriteAllText(Path.Combine(destination, "old.txt"), "old");
        // The first two move attempts throw IOException and the third succeeds, so the delay
        // callback is called twice.
        var failures = 2;
        var delays = new List<int>();
        using (var transaction = new DirectoryReplacementTransaction(destination, (source, target) =>
               {
                   if (failures-- > 0)
                       throw new IOException("locked");
                   Directory.Move(source, target);
               }, delays.Add))
        {
            // Files are written into NewDirectory, and ReplaceDestination then moves them into
            // place.
            File.WriteAllText(Path.Combine(transaction.NewDirectory, "new.txt"), "new");
            transaction.ReplaceDestination();
            Assert.True(File.Exists(Path.Combine(destination, "new.txt")));
        }

        // Disposing without completing rolls back. Only old.txt is back in Target, and no other
        // folder is left beside it.
        Assert.Equal(2, delays.Count);
        Assert.Equal(["old.txt"], Directory.GetFiles(destination).Select(Path.GetFileName));
        Assert.Equal(["Target"], Directory.GetDirectories(_files.Root).Select(Path.GetFileName));
    }

    public void Dispose() => _files.Dispose();
}
