using System.IO;
using System.Threading.Tasks;

using ValtaLor.BundledPlugins;

namespace ValtaLor.Windows.Installer.Services.Dependencies;

/// <summary>
/// Installs or updates the native WER crash handler beneath the shared ValtaLor/Software tree.
/// </summary>
public sealed class CrashHandlerCheck : BundledComponentCheck
{
    /// <summary>
    /// The component counts as ready only when this DLL exists in its directory; other files are
    /// not checked.
    /// </summary>
    private const string HandlerFileName = "ValtaLor.CrashHandler.WER.dll";

    /// <inheritdoc />
    public override string Name => "ValtaLor Crash Handler";

    /// <inheritdoc />
    protected override string ResourcePath => "Files\\Components\\ValtaLor.CrashHandler.tar.br";

    /// <inheritdoc />
    protected override BundledComponentInstallLocation InstallLocation => BundledComponentInstallLocation.SystemSoftware;

    /// <inheritdoc />
    protected override Task<bool> IsComponentReadyAsync(string installDirectory, string componentDirectory)
        => Task.FromResult(File.Exists(Path.Combine(componentDirectory, HandlerFileName)));
}
