/*
 * Detects the WebView2 runtime from the pv value of its EdgeUpdate client key. It looks in the
 * current-user hive and under WOW6432Node in the machine hive. It installs the runtime by
 * downloading the bootstrapper and running it silently. A missing, blank or all-zero version in
 * both places counts as absent, and the bootstrapper's exit code decides the result.
 */
using System.Diagnostics;
using ValtaLor.Windows.Installer.Services;

namespace ValtaLor.Windows.Installer.Services.Dependencies
{
    public class WebView2RuntimeCheck : IInstallableDependencyCheck
    {
        private const string ClientKey = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        private const string LocalMachineClientKey = @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";
        private const string DownloadFileName = "MicrosoftEdgeWebView2Setup.exe";
        private const string DownloadUrl = "https://go.microsoft.com/fwlink/p/?LinkId=2124703";

        public string Name => "Microsoft Edge WebView2 Runtime";

        public bool IsOptional => false;

        public bool IsSlow => false;

        public Task<bool> CheckAsync()
        {
            // Either hive is enough, so a per-user install satisfies the check even with no
            // machine-wide copy.
            var userVersion = RegistryHelper.CurrentUser.GetStringValue(ClientKey, "pv");
            var machineVersion = RegistryHelper.LocalMachine.GetStringValue(LocalMachineClientKey, "pv");

            return Task.FromResult(
                IsInstalledVersion(userVersion) ||
                IsInstalledVersion(machineVersion));
        }

        public async Task<InstallResult> InstallAsync(IProgress<string> progress)
        {
            progress.ReportDownloading(this);
            var filePath = await DownloadHelper.DownloadFile(DownloadFileName, DownloadUrl);

            progress.ReportInstalling(this);
            // UseShellExecute is true, so the bootstrapper launches through the shell; a null
            // process maps to Failure.
            var process = ProcessHelper.Start(new ProcessStartInfo
            {
                FileName = filePath,
                Arguments = "/silent /install",
                UseShellExecute = true,
                CreateNoWindow = true
            });

            if (process == null)
            {
                return InstallResult.Failure;
            }

            await process.WaitForExitAsync();
            // 3010 is the Windows code for success pending a restart, so it is reported as
            // SuccessNeedReboot rather than as a failure.
            if (process.ExitCode == 3010)
            {
                return InstallResult.SuccessNeedReboot;
            }

            if (process.ExitCode != 0)
            {
                LoggingService.Logger.Error("{name} failed to install. Exit code: {exitCode}", Name, process.ExitCode);
                return InstallResult.Failure;
            }

            return InstallResult.Success;
        }

        private static bool IsInstalledVersion(string? version)
        {
            return !string.IsNullOrWhiteSpace(version) &&
                !string.Equals(version, "0.0.0.0", StringComparison.OrdinalIgnoreCase);
        }
    }
}
