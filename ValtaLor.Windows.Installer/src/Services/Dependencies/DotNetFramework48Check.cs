/*
 * Detects .NET Framework 4.8 through its registry Release value. When it is missing, downloads the
 * web installer, checks its signature, runs it silently, and maps the exit code to an
 * InstallResult.
 */
using System.Diagnostics;
using System.Threading.Tasks;

namespace ValtaLor.Windows.Installer.Services.Dependencies;

/// <summary>
/// Checks for installation of .NET Framework 4.8
/// </summary>
public class DotNetFramework48Check : IInstallableDependencyCheck
{
    private const string DownloadFileName = "ndp48-web.exe";
    private const string DownloadUrl = "https://download.visualstudio.microsoft.com/download/pr/7afca223-55d2-470a-8edc-6a1739ae3252/abd170b4b0ec15ad0222a809b761a036/ndp48-web.exe";

    public string Name => ".NET Framework 4.8";

    public bool IsOptional => false;
    
    public bool IsSlow => false;
    
    public Task<bool> CheckAsync()
    {
        var version = RegistryHelper.LocalMachine.GetIntValue("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Full", "Release");
        // A missing value yields false. Otherwise the Release number must be at least 528040, so
        // any higher value also passes.
        return Task.FromResult(version is { } versionValue && versionValue >= 528040);
    }

    public async Task<InstallResult> InstallAsync(IProgress<string> progress)
    {
        progress.ReportDownloading(this);
        var installerPath = await DownloadHelper.DownloadFile(DownloadFileName, DownloadUrl);
        // The downloaded file runs only after its Authenticode signature check passes. A failed
        // check returns Failure without starting anything, and the signature subject is logged
        // either way.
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
        // A null process from ProcessHelper.Start is reported as Failure without any logging.
        var proc = ProcessHelper.Start(new ProcessStartInfo
        {
            FileName = installerPath,
            Arguments = "/q /norestart",
            UseShellExecute = true,
            CreateNoWindow = true
        });

        if (proc is null)
            return InstallResult.Failure;

        await proc.WaitForExitAsync();
        // Exit code 3010 is tested before the general non-zero branch, so it becomes
        // SuccessNeedReboot instead of a logged failure.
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
