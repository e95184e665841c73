using System.Runtime.InteropServices;

namespace ValtaLor.Windows.Installer.Services.Dependencies
{
    public class WindowsRequirementsCheck : IDependencyCheck
    {
        public string Name => "Windows Requirements Check";

        public Task<bool> CheckAsync()
        {
            // Check if running on Windows
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Task.FromResult(false);
            }

            // Check if running on Windows 10 or later
            var osVersion = Environment.OSVersion.Version;
            // Windows 10 and 11 both report major version 10.
            if (osVersion.Major < 10)
            {
                return Task.FromResult(false);
            }

            // Check if it's a 64-bit operating system
            if (!Environment.Is64BitOperatingSystem)
            {
                return Task.FromResult(false);
            }

            return Task.FromResult(true);
        }
    }
}
