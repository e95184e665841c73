using ValtaLor.BundledPlugins;

using System.IO;
using System.Threading.Tasks;

namespace ValtaLor.Windows.Installer.Services.Dependencies;

/// <summary>
/// Installs or migrates one protected bundled plugin below ValtaLor/System/Plugins/{Name}/.
/// </summary>
public sealed class SystemPluginCheck : BundledComponentCheck
{
    private readonly string _pluginAssemblyFileName;

    /// <summary>
    /// Initializes a check for one embedded plugin archive and its install assembly.
    /// </summary>
    public SystemPluginCheck(string installerName, string archiveFileName, string pluginAssemblyFileName)
    {
        _pluginAssemblyFileName = pluginAssemblyFileName;
        Name = installerName;
        // The display name and archive path come from the caller. Readiness depends only on the
        // plugin assembly file existing.
        ResourcePath = BundledPluginPackagePaths.GetSpecificOfficialPluginResourcePath(archiveFileName);
    }

    /// <inheritdoc />
    public override string Name { get; }

    /// <inheritdoc />
    protected override string ResourcePath { get; }

    /// <inheritdoc />
    protected override BundledComponentInstallLocation InstallLocation => BundledComponentInstallLocation.SystemPlugins;

    /// <inheritdoc />
    protected override Task<bool> IsComponentReadyAsync(string installDirectory, string componentDirectory)
        => Task.FromResult(File.Exists(Path.Combine(componentDirectory, _pluginAssemblyFileName)));
}
