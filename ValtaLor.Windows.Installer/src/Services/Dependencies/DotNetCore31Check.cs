/*
 * Checks whether a 3.1 desktop runtime is present, and installs it if it is not. CheckAsync reads
 * the x64 dotnet install location from the registry and runs dotnet --list-runtimes from that
 * folder. It then looks for an output line that starts with the desktop framework name and
 * contains the "3.1." prefix. InstallAsync downloads the runtime installer, runs it, and maps its
 * exit code to an InstallResult. Any exception during the check returns false instead of
 * propagating.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace ValtaLor.Windows.Installer.Services.Dependencies;

public class DotNetCore31Check : IInstallableDependencyCheck
{
    private const string FrameworkName = "Microsoft.WindowsDesktop.App";
    /// <summary>
    /// The trailing dot keeps a line such as "... 3.10.0" from matching, since that text never
    /// contains "3.1.".
    /// </summary>
    private const string VersionPrefix = "3.1.";
    private const string DownloadUrl = "https://download.visualstudio.microsoft.com/download/pr/b92958c6-ae36-4efa-aafe-569fced953a5/1654639ef3b20eb576174c1cc200f33a/windowsdesktop-runtime-3.1.32-win-x64.exe";
    private const string DownloadFileName = "windowsdesktop-runtime-3.1.32-win-x64.exe";

    public string Name => ".NET Core 3.1 Desktop Runtime";

    public bool IsOptional => false;

    public bool IsSlow => false;

    public async Task<bool> CheckAsync()
    {
        try
        {
            var installLocation = RegistryHelper.LocalMachine.GetStringValue(@"SOFTWARE\WOW6432Node\dotnet\Setup\InstalledVersions\x64", "InstallLocation");

            // A missing registry value is treated as the runtime not being installed.
            if (installLocation == null)
            {
                return false;
            }

            // Standard output must be redirected, with shell execute off, so that the
            // OutputDataReceived handler below receives the runtime list.
            var process = ProcessHelper.Start(new()
            {
                FileName = Path.Combine(installLocation, "dotnet"),
                Arguments = "--list-runtimes",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            });

            if (process == null)
            {
                LoggingService.Logger.Error("Unable to start dotnet process...");
                return false;
            }

            var output = new System.Text.StringBuilder();

            // Subscribe to the OutputDataReceived event
            process.OutputDataReceived += (_, e) =>
            {
                // A null Data value marks the end of the stream and is not added to the output.
                if (e.Data != null)
                {
                    output.AppendLine(e.Data);
                }
            };

            // Start asynchronous read operations
            process.BeginOutputReadLine();

            // Wait for the process to exit
            await process.WaitForExitAsync();

            // Look for Microsoft.WindowsDesktop.App 3.1 versions
            return output.ToString()
                .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).ToArray()
                .Any(line => line.StartsWith(FrameworkName, StringComparison.OrdinalIgnoreCase)
                             && line.Contains(VersionPrefix, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception)
        {
            return false;  // In case of any exception, return false
        }
    }

    public async Task<InstallResult> InstallAsync(IProgress<string> progress)
    {
        progress.ReportDownloading(this);
        // Download errors are not caught in this method, so they propagate to the caller.
        var file = await DownloadHelper.DownloadFile(DownloadFileName, DownloadUrl);

        progress.ReportInstalling(this);

        var process = ProcessHelper.Start(new()
        {
            FileName = file,
            Arguments = "/install /passive /norestart",
            UseShellExecute = true,
            CreateNoWindow = true,
        });

        if (process == null)
        {
            LoggingService.Logger.Error("Unable to start {Name} installation...", Name);
            return InstallResult.Failure;
        }

        await process.WaitForExitAsync();
        // Exit code 3010 is reported as success that needs a reboot. Any other non-zero code is
        // logged and treated as failure.
        if (process.ExitCode == 3010)
        {
            return InstallResult.SuccessNeedReboot;
        }
        else if (process.ExitCode != 0)
        {
            LoggingService.Logger.Error("{name} failed to install. Exit code: {exitCode}", Name, process.ExitCode);
            return InstallResult.Failure;
        }

        return InstallResult.Success;
    }
}
