/*
 * Installs the bundled Game Pulse archive into the shared software tree and treats it as ready
 * when the extracted directory passes payload validation.
 */
using ValtaLor.BundledPlugins;

using System.IO;
using System.Threading.Tasks;

namespace ValtaLor.Windows.Installer.Services.Dependencies;

/// <summary>
/// Installs or updates Game Pulse beneath the shared ValtaLor/Software tree.
/// </summary>
public class GamePulseCheck : BundledComponentCheck
{
    /// <inheritdoc />
    public override string Name => "ValtaLor Game Pulse";

    /// <inheritdoc />
    protected override string ResourcePath => "Files\\Components\\ValtaLor.GamePulse.tar.br";

    /// <inheritdoc />
    protected override BundledComponentInstallLocation InstallLocation => BundledComponentInstallLocation.SystemSoftware;

    /// <inheritdoc />
    protected override Task<bool> IsComponentReadyAsync(string installDirectory, string componentDirectory)
    {
        // RequireDirectory signals a bad or unreadable payload by throwing. These three exception
        // types become "not ready", while any other exception propagates to the caller.
        try
        {
            GamePulsePayload.RequireDirectory(componentDirectory);
            return Task.FromResult(true);
        }
        catch (InvalidDataException)
        {
            return Task.FromResult(false);
        }
        catch (IOException)
        {
            return Task.FromResult(false);
        }
        catch (UnauthorizedAccessException)
        {
            return Task.FromResult(false);
        }
    }
}
