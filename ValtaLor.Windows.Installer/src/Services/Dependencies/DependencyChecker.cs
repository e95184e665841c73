namespace ValtaLor.Windows.Installer.Services.Dependencies;

public interface IDependencyCheck
{
    string Name { get; }

    /// <summary>
    /// Returns true when the dependency is already satisfied.
    /// </summary>
    Task<bool> CheckAsync();
}

public enum InstallResult
{
    Success,
    SuccessNeedReboot,
    Failure,
    /// <summary>
    /// Cancelled is kept distinct from Failure.
    /// </summary>
    Cancelled,
    /// <summary>
    /// Installed, but part of the work failed and was logged.
    /// </summary>
    SuccessDegraded,
    SuccessRebootRequired = SuccessNeedReboot
}

/// <summary>
/// Runs the checks in order and installs each missing dependency. A requirement that is not met and
/// can't be installed blocks the install, a fatal failure stops it, and every other outcome is
/// collected for the summary.
/// </summary>
public sealed class DependencyChecker
{
    private readonly IReadOnlyList<IDependencyCheck> _checks;

    public DependencyChecker(IReadOnlyList<IDependencyCheck> checks) => _checks = checks;

    /// <summary>
    /// The installer's checks in run order. The media engine comes before the VLC cache step that
    /// runs its worker; the optional checks are added only when chosen.
    /// </summary>
    public static IReadOnlyList<IDependencyCheck> CreateChecks(bool installKLite, bool installWindowsMediaPlayer)
    {
        var checks = new List<IDependencyCheck>
        {
            new WindowsRequirementsCheck(),
            new DotNetFramework48Check(),
            new DotNetCore31Check(),
            new VisualCppRedistCheck(),
            new WebView2RuntimeCheck(),
            new MediaEngineCheck(),
            new VlcPluginCacheCheck(),
            new CrashHandlerCheck(),
            new ValtaLorReaderCheck(),
            new GamePulseCheck(),
            new OfficialPluginMigrationCheck()
        };
        // One per bundled plug-in; the build embeds each archive as <assembly>.tar.br.
        foreach (var (name, assembly) in BundledPlugins)
            checks.Add(new SystemPluginCheck(name, assembly + ".tar.br", assembly + ".dll"));
        // Last, so that a failed optional install, which is fatal, stops no required one; K-Lite,
        // whose installer this build doesn't carry, last of all.
        if (installWindowsMediaPlayer)
            checks.Add(new WindowsMediaPlayerLegacyCheck());
        if (installKLite)
            checks.Add(new KLiteCodecPackCheck());
        return checks;
    }

    internal static readonly (string Name, string Assembly)[] BundledPlugins =
    [
        ("Xemu plug-in", "Unbroken.ValtaLor.Windows.Xemu"),
        ("RetroArch plug-in", "Unbroken.ValtaLor.Windows.RetroArch"),
        ("Dolphin plug-in", "Unbroken.ValtaLor.Windows.Dolphin"),
        ("Playlist provider plug-in", "Unbroken.ValtaLor.Windows.PlaylistProvider"),
        ("MAME plug-in", "Unbroken.ValtaLor.Windows.Mame")
    ];

    public async Task<DependencyRunResult> RunAsync(IInstallProgress progress)
    {
        var result = new DependencyRunResult();
        foreach (var check in _checks)
        {
            progress.Report($"Checking {check.Name}...");
            progress.ReportSubStatus(string.Empty);
            if (await IsSatisfiedAsync(check))
                continue;
            if (check is not IInstallableDependencyCheck installable)
            {
                LoggingService.Logger.Error("{Name} is not met; the install is blocked.", check.Name);
                result.Blocked = check.Name;
                return result;
            }

            if (installable.IsSlow)
                progress.ReportSubStatus("This may take several minutes.");
            var installResult = await InstallAsync(installable, progress);
            LoggingService.Logger.Information("{Name} install result: {Result}.", check.Name, installResult);
            switch (installResult)
            {
                case InstallResult.Success:
                    break;
                case InstallResult.SuccessNeedReboot:
                    result.RebootRequired.Add(check.Name);
                    break;
                case InstallResult.SuccessDegraded:
                    result.Degraded.Add(check.Name);
                    break;
                case InstallResult.Cancelled:
                    result.Cancelled.Add(check.Name);
                    break;
                default:
                    if (installable.IsFailureFatal)
                    {
                        result.Aborted = check.Name;
                        return result;
                    }

                    result.Failed.Add(check.Name);
                    break;
            }
        }

        return result;
    }

    private static async Task<bool> IsSatisfiedAsync(IDependencyCheck check)
    {
        try
        {
            return await check.CheckAsync();
        }
        catch (Exception ex)
        {
            LoggingService.Logger.Error(ex, "{Name} check failed.", check.Name);
            return false;
        }
    }

    private static async Task<InstallResult> InstallAsync(IInstallableDependencyCheck check, IProgress<string> progress)
    {
        try
        {
            return await check.InstallAsync(progress);
        }
        catch (Exception ex)
        {
            LoggingService.Logger.Error(ex, "{Name} failed to install.", check.Name);
            return InstallResult.Failure;
        }
    }
}

/// <summary>
/// What a run of the checks came to: the check that stopped it, if any, and the outcomes to show.
/// </summary>
public sealed class DependencyRunResult
{
    /// <summary>A requirement that is not met and can't be installed.</summary>
    public string? Blocked { get; set; }

    /// <summary>A dependency whose failed install is fatal.</summary>
    public string? Aborted { get; set; }

    public List<string> Failed { get; } = [];
    public List<string> RebootRequired { get; } = [];
    public List<string> Degraded { get; } = [];
    public List<string> Cancelled { get; } = [];
}
