/*
 * Installs the bundled media worker archive into the shared software tree. The component counts as
 * ready once its worker executable exists in the component directory.
 */
using System.IO;
using System.Threading.Tasks;

using ValtaLor.BundledPlugins;

namespace ValtaLor.Windows.Installer.Services.Dependencies;

/// <summary>
/// Installs or updates bundled media workers beneath the shared ValtaLor/Software tree.
/// </summary>
public sealed class MediaEngineCheck : BundledComponentCheck
{
    /// <summary>
    /// Readiness rests on this single file; no other file or version is examined here.
    /// </summary>
    private const string WorkerExecutableName = "ValtaLor.MediaEngine.exe";

    /// <inheritdoc />
    public override string Name => "ValtaLor Media Engine";

    /// <inheritdoc />
    protected override string ResourcePath => "Files\\Components\\ValtaLor.MediaEngine.tar.br";

    /// <inheritdoc />
    protected override BundledComponentInstallLocation InstallLocation => BundledComponentInstallLocation.SystemSoftware;

    /// <inheritdoc />
    protected override Task<bool> IsComponentReadyAsync(string installDirectory, string componentDirectory)
        => Task.FromResult(File.Exists(Path.Combine(componentDirectory, WorkerExecutableName)));
}
