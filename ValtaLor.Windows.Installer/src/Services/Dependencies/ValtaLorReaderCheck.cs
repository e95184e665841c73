/*
 * Installs the bundled reader archive into the shared software tree, treating it as ready when the
 * reader executable exists in its component directory.
 */
using System.IO;
using System.Threading.Tasks;

using ValtaLor.BundledPlugins;

namespace ValtaLor.Windows.Installer.Services.Dependencies;

/// <summary>
/// Installs or updates the ValtaLor Reader beneath the shared ValtaLor/Software tree.
/// </summary>
public sealed class ValtaLorReaderCheck : BundledComponentCheck
{
    /// <summary>
    /// Readiness rests on this file alone; its version is not compared here.
    /// </summary>
    private const string ReaderExecutableName = "ValtaLor.Reader.exe";

    /// <inheritdoc />
    public override string Name => "ValtaLor Reader";

    /// <inheritdoc />
    protected override string ResourcePath => "Files\\Components\\ValtaLor.Reader.tar.br";

    /// <inheritdoc />
    protected override BundledComponentInstallLocation InstallLocation => BundledComponentInstallLocation.SystemSoftware;

    /// <inheritdoc />
    protected override Task<bool> IsComponentReadyAsync(string installDirectory, string componentDirectory)
        => Task.FromResult(File.Exists(Path.Combine(componentDirectory, ReaderExecutableName)));
}
