/*
 * Rebuilds VLC's plugins.dat cache by deleting it and running the Media Engine worker with a
 * cache-generation flag against the bundled VLC x64 folder. CheckAsync always returns false, so
 * DependencyChecker.RunAsync reaches InstallAsync on every run. Every path only logs and returns
 * Success, including missing files, a failed start, a timeout, a nonzero exit, an empty cache or
 * an exception, so this step never fails or stops the install. The internal constructor takes the
 * process starter and the timeout; the public one uses ProcessHelper.Start and two minutes.
 */
using System.Diagnostics;
using System.IO;
using ValtaLor.Windows.Installer.Services;

namespace ValtaLor.Windows.Installer.Services.Dependencies;

public sealed class VlcPluginCacheCheck : IInstallableDependencyCheck
{
    static readonly TimeSpan DefaultGenerationTimeout = TimeSpan.FromMinutes(2);
    readonly Func<ProcessStartInfo, Process?> startProcess;
    readonly TimeSpan generationTimeout;

    public VlcPluginCacheCheck()
        : this(ProcessHelper.Start, DefaultGenerationTimeout)
    {
    }

    internal VlcPluginCacheCheck(Func<ProcessStartInfo, Process?> startProcess, TimeSpan generationTimeout)
    {
        this.startProcess = startProcess;
        this.generationTimeout = generationTimeout;
    }

    public string Name => "VLC plugin cache";

    public bool IsOptional => false;

    public bool IsFailureFatal => false;

    public bool IsSlow => false;

    public Task<bool> CheckAsync()
    {
        return Task.FromResult(false);
    }

    public Task<InstallResult> InstallAsync(IProgress<string> progress)
    {
        return InstallAsync(App.InstallDirectory, progress);
    }

    internal async Task<InstallResult> InstallAsync(string installDirectory, IProgress<string> progress)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(installDirectory))
            {
                LoggingService.Logger.Warning("{Name} install directory was not provided.", Name);
                return InstallResult.Success;
            }

            // Relative input becomes absolute against the current directory, so the worker
            // receives full paths whatever its own working directory is.
            installDirectory = Path.GetFullPath(installDirectory);
            var mediaEngineDirectory = Path.Combine(installDirectory, "System", "Software", "ValtaLor Media Engine");
            var workerPath = Path.Combine(mediaEngineDirectory, "ValtaLor.MediaEngine.exe");
            var vlcRoot = Path.Combine(installDirectory, "ThirdParty", "VLC", "x64");
            var cachePath = Path.Combine(vlcRoot, "plugins", "plugins.dat");

            // Both the worker and the VLC root must exist; otherwise the step is skipped, not
            // failed.
            if (!File.Exists(workerPath) || !Directory.Exists(vlcRoot))
            {
                LoggingService.Logger.Warning(
                    "{Name} requires the Media Engine worker at {WorkerPath} and VLC runtime at {VlcRoot}.",
                    Name,
                    workerPath,
                    vlcRoot);
                return InstallResult.Success;
            }

            // Uses the sub-status line when it is available, so the main Checking line stays
            // visible.
            if (progress is IInstallProgress installProgress)
            {
                installProgress.ReportSubStatus("Optimizing VLC...");
            }
            else
            {
                progress.Report("Optimizing VLC...");
            }

            // Removing the old cache first means the check after exit proves that this run wrote
            // the file. A missing plugins folder makes this throw, and the outer catch turns that
            // into Success.
            File.Delete(cachePath);

            // ArgumentList passes each entry as its own argument, so paths with spaces need no
            // quoting.
            var startInfo = new ProcessStartInfo
            {
                FileName = workerPath,
                ArgumentList =
                {
                    "--vlc-root",
                    vlcRoot,
                    "--generate-vlc-plugin-cache"
                },
                WorkingDirectory = mediaEngineDirectory,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using var process = this.startProcess(startInfo);
            if (process == null)
            {
                LoggingService.Logger.Warning("Could not start VLC plugin cache generation.");
                return InstallResult.Success;
            }

            using var timeout = new CancellationTokenSource(this.generationTimeout);
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                LoggingService.Logger.Warning(
                    "VLC plugin cache generation timed out after {TimeoutSeconds} seconds.",
                    this.generationTimeout.TotalSeconds);

                if (!process.HasExited)
                {
                    // Kills the worker and any children, then waits up to five seconds for it to
                    // exit. If that wait times out, its TimeoutException reaches the outer catch.
                    process.Kill(entireProcessTree: true);
                }

                await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));
                return InstallResult.Success;
            }

            if (process.ExitCode != 0)
            {
                LoggingService.Logger.Warning("VLC plugin cache generation exited with code {ExitCode}.", process.ExitCode);
                return InstallResult.Success;
            }

            // A zero-length file counts as no cache.
            if (!File.Exists(cachePath) || new FileInfo(cachePath).Length == 0)
            {
                LoggingService.Logger.Warning("VLC plugin cache generation did not create a nonempty cache at {CachePath}.", cachePath);
                return InstallResult.Success;
            }

            LoggingService.Logger.Information("Generated VLC plugin cache at {CachePath}.", cachePath);
            return InstallResult.Success;
        }
        catch (Exception ex)
        {
            LoggingService.Logger.Warning(ex, "Could not generate VLC plugin cache.");
            return InstallResult.Success;
        }
    }
}
