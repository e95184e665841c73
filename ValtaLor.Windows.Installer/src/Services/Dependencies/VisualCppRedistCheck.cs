/*
 * Reads the x64 runtime's major, minor and build numbers from the registry and requires at least
 * 14.27.29016. Otherwise it downloads the redistributable, checks its signature, runs it silently,
 * and maps the exit code to an InstallResult.
 */
using System.Diagnostics;
using System.Threading.Tasks;

namespace ValtaLor.Windows.Installer.Services.Dependencies;

/// <summary>
/// Checks for installation of Visual C++ Redistributable (x64)
/// </summary>
public class VisualCppRedistCheck : IInstallableDependencyCheck
{
    private const string DownloadUrl = "https://aka.ms/vc14/vc_redist.x64.exe";
    /// <summary>
    /// Together these three constants form the minimum version 14.27.29016, compared field by field
    /// in IsSupportedVersion.
    /// </summary>
    private const int RequiredMajor = 14;
    private const int RequiredMinor = 27;
    private const int RequiredBuild = 29016;
    private const string DownloadFileName = "vc_redist.x64.exe";

    public string Name => "Visual C++ Redistributable (x64)";

    public bool IsOptional => false;
    
    public bool IsSlow => false;
    
    public Task<bool> CheckAsync()
    {
        var major = RegistryHelper.LocalMachine.GetIntValue("SOFTWARE\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes\\X64", "Major");
        var minor = RegistryHelper.LocalMachine.GetIntValue("SOFTWARE\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes\\X64", "Minor");
        var build = RegistryHelper.LocalMachine.GetIntValue("SOFTWARE\\Microsoft\\VisualStudio\\14.0\\VC\\Runtimes\\X64", "Bld");
        // If any one of the three values is missing, the runtime is treated as absent, even when
        // the others are present.
        if (major is null || minor is null || build is null)
            return Task.FromResult(false);

        return Task.FromResult(IsSupportedVersion(major.Value, minor.Value, build.Value));
    }

    /// <summary>
    /// Compares major first, then minor, then build. 14.27.29015 fails; 14.27.29016 and 14.28.0
    /// pass; 15.0.0 passes whatever its minor and build.
    /// </summary>
    internal static bool IsSupportedVersion(int major, int minor, int build)
        => major > RequiredMajor
           || (major == RequiredMajor
               && (minor > RequiredMinor || (minor == RequiredMinor && build >= RequiredBuild)));

    public async Task<InstallResult> InstallAsync(IProgress<string> progress)
    {
        progress.ReportDownloading(this);
        var installerPath = await DownloadHelper.DownloadFile(DownloadFileName, DownloadUrl);
        // The installer runs only after its signature check passes, and the signature subject is
        // logged either way.
        if (!AuthenticodeVerifier.IsSignedByMicrosoft(installerPath, out var signatureSubject))
        {
            LoggingService.Logger.Error(
                "{name} was not run because its signature check failed: {signature}",
                Name,
                signatureSubject);
            return InstallResult.Failure;
        }

        LoggingService.Logger.Information(
            "{name} signature verified: {signature}",
            Name,
            signatureSubject);

        progress.ReportInstalling(this);
        var proc = ProcessHelper.Start(new ProcessStartInfo
        {
            FileName = installerPath,
            Arguments = "/install /quiet /norestart",
            UseShellExecute = true,
            CreateNoWindow = true
        });

        if (proc is null)
            return InstallResult.Failure;

        await proc.WaitForExitAsync();
        // 3010 is tested before the non-zero branch, so it yields SuccessNeedReboot rather than a
        // logged Failure.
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
