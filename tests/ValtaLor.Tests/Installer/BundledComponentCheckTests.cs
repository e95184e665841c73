/*
 * Exercises BundledComponentCheck through SampleCheck, a subclass that points at a test archive
 * and lets its completion hook return any InstallResult. Each test builds payloads and folders
 * under an InstallerTestFiles root, runs CheckAsync and InstallAsync against that root, and then
 * inspects System/Plugins/Sample. WriteFolder fills each file with its own relative path and
 * WriteArchive fills them with "bundle", so reading Sample.dll tells which copy ended up
 * installed. The last test checks the static manifest compatibility rule directly.
 */
using ValtaLor.Windows.Installer.Services.Dependencies;

namespace ValtaLor.Tests.Installer;

public class BundledComponentCheckTests : IDisposable
{
    /// <summary>
    /// A fixed id, so the bundled, installed and legacy manifests all name the same plug-in.
    /// </summary>
    private static readonly Guid PluginId = Guid.Parse("6f1d8a0e-1111-4a7c-9d55-0c2b7e3f9a01");
    private readonly InstallerTestFiles _files = new();
    private readonly Progress<string> _progress = new();

    private string Installed => Path.Combine(_files.Root, "System", "Plugins", "Sample");

    /// <summary>A bundled plug-in whose payload is a test archive and whose completion hook can be set.</summary>
    private sealed class SampleCheck(string archivePath, InstallResult hookResult = InstallResult.Success) : BundledComponentCheck
    {
        public override string Name => "Sample plug-in";
        protected override string ResourcePath => "Files\\Plugins\\Sample.tar.br";
        protected override BundledComponentInstallLocation InstallLocation => BundledComponentInstallLocation.SystemPlugins;
        /// <summary>
        /// The component counts as ready only if Sample.dll exists in its folder. A folder holding
        /// just a manifest, or just notes.txt, is not ready.
        /// </summary>
        protected override Task<bool> IsComponentReadyAsync(string installDirectory, string componentDirectory)
            => Task.FromResult(File.Exists(Path.Combine(componentDirectory, "Sample.dll")));
        /// <summary>
        /// The payload is always the archive the test wrote for this instance.
        /// </summary>
        protected override Task<string> GetBundledArchivePathAsync() => Task.FromResult(archivePath);
        /// <summary>
        /// Runs once the payload is in place. Its result decides between success, a failure that
        /// rolls back, and a reboot result, as the tests below show.
        /// </summary>
        protected override Task<InstallResult> OnComponentReadyAsync(string installDirectory, string componentDirectory, IProgress<string> progress)
            => Task.FromResult(hookResult);
    }

    /// <summary>
    /// Each call writes a new archive holding a manifest at the given version and a Sample.dll that
    /// reads "bundle".
    /// </summary>
    private SampleCheck Bundle(string version = "1.0.0", InstallResult hookResult = InstallResult.Success)
        => new(_files.WriteArchive(InstallerTestFiles.Manifest(PluginId, "Sample", version), "Sample.dll"), hookResult);

    [Fact]
    public async Task Install_ExtractsThePayloadIntoSystemPlugins_AndTheCheckThenPasses()
    {
        var check = Bundle();
        // Nothing is installed yet, so the check fails before the install.
        Assert.False(await check.CheckAsync(_files.Root));

        Assert.Equal(InstallResult.Success, await check.InstallAsync(_files.Root, _progress));

        Assert.Equal("bundle", File.ReadAllText(Path.Combine(Installed, "Sample.dll")));
        Assert.True(await check.CheckAsync(_files.Root));
        // After a successful install, the .valtalor-tmp staging folder beside the plug-ins must be
        // gone.
        Assert.False(Directory.Exists(Path.Combine(_files.Root, "System", "Plugins", ".valtalor-tmp")));
    }

    [Fact]
    public async Task Install_MovesInANewerLegacyCopy_AndRemovesIt()
    {
        // A legacy copy under Plugins at 2.0.0 is newer than the bundled 1.0.0.
        _files.WriteFolder(Path.Combine("Plugins", "Old Sample"), InstallerTestFiles.Manifest(PluginId, "Old Sample", "2.0.0"), "Sample.dll");
        var check = Bundle();
        Assert.False(await check.CheckAsync(_files.Root));

        Assert.Equal(InstallResult.Success, await check.InstallAsync(_files.Root, _progress));

        // Sample.dll holds the legacy folder's path. That shows the legacy copy was moved in
        // instead of the bundle, and its old folder was removed.
        Assert.Equal(Path.Combine("Plugins", "Old Sample"), File.ReadAllText(Path.Combine(Installed, "Sample.dll")));
        Assert.False(Directory.Exists(Path.Combine(_files.Root, "Plugins", "Old Sample")));
        Assert.True(await check.CheckAsync(_files.Root));
    }

    [Fact]
    public async Task Install_KeepsANewerInstalledCopy_OverAnOlderLegacyOne()
    {
        // The installed 1.5.0 beats both the legacy 1.4.0 and the bundled 1.2.0. The installed
        // file stays, and only the legacy folder is removed.
        _files.WriteFolder(Path.Combine("System", "Plugins", "Sample"), InstallerTestFiles.Manifest(PluginId, "Sample", "1.5.0"), "Sample.dll");
        _files.WriteFolder(Path.Combine("Plugins", "Old Sample"), InstallerTestFiles.Manifest(PluginId, "Old Sample", "1.4.0"), "Sample.dll");

        Assert.Equal(InstallResult.Success, await Bundle("1.2.0").InstallAsync(_files.Root, _progress));

        Assert.Equal(Path.Combine("System", "Plugins", "Sample"), File.ReadAllText(Path.Combine(Installed, "Sample.dll")));
        Assert.False(Directory.Exists(Path.Combine(_files.Root, "Plugins", "Old Sample")));
    }

    [Fact]
    public async Task Install_RollsBackToThePreviousCopy_WhenTheCompletionHookFails()
    {
        // An older 0.9.0 copy is installed before the bundled 1.0.0. When the hook fails, the file
        // and the manifest must be the 0.9.0 ones again, with no staging folder left over.
        _files.WriteFolder(Path.Combine("System", "Plugins", "Sample"), InstallerTestFiles.Manifest(PluginId, "Sample", "0.9.0"), "Sample.dll");

        Assert.Equal(InstallResult.Failure, await Bundle(hookResult: InstallResult.Failure).InstallAsync(_files.Root, _progress));

        Assert.Equal(Path.Combine("System", "Plugins", "Sample"), File.ReadAllText(Path.Combine(Installed, "Sample.dll")));
        Assert.Contains("0.9.0", File.ReadAllText(Path.Combine(Installed, "manifest.json")));
        Assert.False(Directory.Exists(Path.Combine(_files.Root, "System", "Plugins", ".valtalor-tmp")));
    }

    [Fact]
    public async Task Install_RebootResultCompletesTheInstall()
    {
        // The hook's SuccessNeedReboot is reported as SuccessRebootRequired, and the files stay
        // installed.
        Assert.Equal(InstallResult.SuccessRebootRequired,
            await Bundle(hookResult: InstallResult.SuccessNeedReboot).InstallAsync(_files.Root, _progress));
        Assert.True(File.Exists(Path.Combine(Installed, "Sample.dll")));
    }

    [Fact]
    public async Task Install_RefusesAFolderThatHoldsUnmanagedFiles()
    {
        // The folder holds a user file and no manifest. The install fails and leaves notes.txt as
        // the only file there.
        Directory.CreateDirectory(Installed);
        File.WriteAllText(Path.Combine(Installed, "notes.txt"), "mine");

        Assert.Equal(InstallResult.Failure, await Bundle().InstallAsync(_files.Root, _progress));
        Assert.Equal(["notes.txt"], Directory.GetFiles(Installed).Select(Path.GetFileName));
    }

    [Fact]
    public async Task Install_FailsWhenASchema2PayloadLacksAListedFile()
    {
        // The manifest is schema 2 with a Files list naming Sample.dll and Sample.deps.json, but
        // the archive holds only Sample.dll.
        var manifest = InstallerTestFiles.Manifest(PluginId, "Sample", "1.0.0", 2, "1.0.0", "\"Sample.dll\", \"Sample.deps.json\"");
        var check = new SampleCheck(_files.WriteArchive(manifest, "Sample.dll"));

        Assert.Equal(InstallResult.Failure, await check.InstallAsync(_files.Root, _progress));
        // The failed install leaves no Sample folder behind.
        Assert.False(Directory.Exists(Installed));
    }

    [Fact]
    public async Task MissingPayload_FailsTheCheckAndTheInstall()
    {
        // A SystemPluginCheck whose resource name has no payload to find.
        var check = new SystemPluginCheck("Missing plug-in", "Missing.tar.br", "Missing.dll");

        Assert.False(await check.CheckAsync(_files.Root));
        Assert.Equal(InstallResult.Failure, await check.InstallAsync(_files.Root, _progress));
    }

    [Fact]
    public void ManifestCompatibility_FollowsSchemaAndRequiredVersion()
    {
        // Local helper that fixes every field except the schema and the required version.
        BundledComponentCheck.PluginManifest Manifest(int schema, string? required) => new(PluginId, "Sample", "1.0.0", schema, required);

        // Together these assertions pin the rule. Schemas 0 and 3 are refused. With schema 1, no
        // requirement or a 1.0.0 requirement passes, while 1.0.1 and text that does not parse as a
        // version fail.
        Assert.True(BundledComponentCheck.IsInstalledManifestCompatibleWithTargetApplication(Manifest(1, null)));
        Assert.True(BundledComponentCheck.IsInstalledManifestCompatibleWithTargetApplication(Manifest(1, "1.0.0")));
        Assert.False(BundledComponentCheck.IsInstalledManifestCompatibleWithTargetApplication(Manifest(1, "1.0.1")));
        Assert.False(BundledComponentCheck.IsInstalledManifestCompatibleWithTargetApplication(Manifest(1, "not a version")));
        Assert.False(BundledComponentCheck.IsInstalledManifestCompatibleWithTargetApplication(Manifest(0, null)));
        Assert.False(BundledComponentCheck.IsInstalledManifestCompatibleWithTargetApplication(Manifest(3, null)));
    }

    /// <summary>
    /// Deletes the whole temp root, including any folders the installs created.
    /// </summary>
    public void Dispose() => _files.Dispose();
}
