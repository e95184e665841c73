/*
 * Ensures Windows Media Player through DISM after first reading the WindowsMediaPlayer optional
 * feature from WMI. CheckAsync stores whether the feature exists and is enabled in fields that
 * InstallAsync reuses; InstallAsync runs the check itself if it has not run yet. An existing
 * feature is enabled. When WMI has no such feature, the media feature pack capability is added
 * instead.
 */
using System.Diagnostics;
using System.Management;

namespace ValtaLor.Windows.Installer.Services.Dependencies
{
    public class WindowsMediaPlayerLegacyCheck : IInstallableDependencyCheck
    {
        /// <summary>
        /// Set by CheckAsync and read by InstallAsync. The three fields belong to the instance, so
        /// the check and the install must use the same object.
        /// </summary>
        private bool _checkHasRun = false;
        private bool _isFeatureAvailable = false;
        private bool _isFeatureInstalled = false;

        public string Name => "Windows Media Player";

        public bool IsOptional => true;

        public bool IsSlow => true;

        public async Task<bool> CheckAsync()
        {
            using var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_OptionalFeature WHERE Name = 'WindowsMediaPlayer'");

            var feature = searcher.Get().Cast<ManagementObject>().FirstOrDefault();
            // No matching row, or an InstallState that is not a uint, leaves both flags false,
            // which later sends the install down the Add-Capability path.
            if (feature?["InstallState"] is uint installState)
            {
                _isFeatureAvailable = true;
                _isFeatureInstalled = installState == 1; // 1 = Enabled
            }

            _checkHasRun = true;
            return await Task.FromResult(_isFeatureInstalled);
        }

        public async Task<InstallResult> InstallAsync(IProgress<string> progress)
        {
            if (!_checkHasRun)
            {
                await CheckAsync();
            }

            if (_isFeatureInstalled)
            {
                return InstallResult.Success;
            }

            var arguments = _isFeatureAvailable
                ? "/Online /Enable-Feature /FeatureName:WindowsMediaPlayer /All /NoRestart /Quiet"
                : "/Online /Add-Capability /CapabilityName:Media.MediaFeaturePack~~~~0.0.1.0 /NoRestart /Quiet";

            // The runas verb with UseShellExecute asks Windows to run DISM elevated, and the
            // window is hidden.
            var startInfo = new ProcessStartInfo
            {
                FileName = "dism.exe",
                Arguments = arguments,
                UseShellExecute = true,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Verb = "runas"
            };

            var process = ProcessHelper.Start(startInfo);
            if (process == null)
            {
                return InstallResult.Failure;
            }

            await process.WaitForExitAsync();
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
    }
}
