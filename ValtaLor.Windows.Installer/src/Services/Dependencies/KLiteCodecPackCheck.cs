/*
 * Detects the codec pack by its uninstall registry key and installs it from an installer embedded
 * in this program, with no download or signature check. The installer's exit code is mapped to an
 * InstallResult.
 */
using System.Diagnostics;
using System.Threading.Tasks;

namespace ValtaLor.Windows.Installer.Services.Dependencies;

/// <summary>
/// Checks for installation of K-Lite Codec Pack
/// </summary>
public class KLiteCodecPackCheck : IInstallableDependencyCheck
{
    public string Name => "K-Lite Codec Pack Basic";

    public bool IsOptional => true;
    
    public bool IsSlow => false;

    public Task<bool> CheckAsync()
    {
        // Only the key's presence under the 32-bit uninstall view is checked; no version is
        // compared.
        var exists = RegistryHelper.LocalMachine.DoesKeyExist("SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\KLiteCodecPack_is1");
        return Task.FromResult(exists);
    }

    public async Task<InstallResult> InstallAsync(IProgress<string> progress)
    {
        progress.Report($"Preparing {Name}...");
        // The resource is looked up by a name prefix and suffix. A null result means no embedded
        // installer matched, which is logged and returned as Failure.
        var installerPath = await EmbeddedResourceExtractor.ExtractLatestResourceAsync("Files\\KLite\\K-Lite_Codec_Pack_", "_Basic.exe");
        if (installerPath is null)
        {
            LoggingService.Logger.Error("No K-Lite installer resource found.");
            return InstallResult.Failure;
        }

        progress.ReportInstalling(this);
        var proc = ProcessHelper.Start(new ProcessStartInfo
        {
            FileName = installerPath,
            Arguments = "/VERYSILENT /NORESTART",
            UseShellExecute = true,
            CreateNoWindow = true
        });

        if (proc is null)
            return InstallResult.Failure;

        await proc.WaitForExitAsync();
        // Exit codes 5 and 2 are reported as Cancelled. They are tested before 3010 and the
        // general failure branch, so they are never logged as errors.
        if (proc.ExitCode is 5 or 2)
            return InstallResult.Cancelled;
        if (proc.ExitCode == 3010)
            return InstallResult.SuccessNeedReboot;
        if (proc.ExitCode != 0)
        {
            LoggingService.Logger.Error("{name} failed to install. Exit code: {exitCode}", Name, proc.ExitCode);
            return InstallResult.Failure;
        }

        return InstallResult.Success;
    }
}
