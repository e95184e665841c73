/*
 * Drives DependencyChecker with FakeCheck instances that log each check and install call into a
 * shared list, then return a preset result or throw. A Requirement that either passes or throws is
 * used alongside them. The tests compare the log and the returned result to see which checks ran,
 * in what order, and where a run stops. The last test inspects the list that CreateChecks builds.
 */
using ValtaLor.Windows.Installer.Services;
using ValtaLor.Windows.Installer.Services.Dependencies;

namespace ValtaLor.Tests.Installer;

public class DependencyCheckerTests
{
    /// <summary>
    /// Shared by every FakeCheck in one test. xUnit makes a new instance per test, so the log
    /// starts empty each time.
    /// </summary>
    private readonly List<string> _calls = [];

    /// <summary>
    /// Discards all progress messages; the runner only needs somewhere to report to.
    /// </summary>
    private sealed class Progress : IInstallProgress
    {
        public void Report(string value) { }
        public void ReportSubStatus(string message) { }
    }

    /// <summary>A check whose outcome is set by the test; it records what the runner calls.</summary>
    private sealed class FakeCheck(List<string> calls, string name, bool satisfied, InstallResult? result, bool fatal = true) : IInstallableDependencyCheck
    {
        public string Name => name;
        public bool IsOptional => false;
        public bool IsSlow => false;
        public bool IsFailureFatal => fatal;

        public Task<bool> CheckAsync()
        {
            calls.Add("check " + name);
            return Task.FromResult(satisfied);
        }

        public Task<InstallResult> InstallAsync(IProgress<string> progress)
        {
            calls.Add("install " + name);
            // A null result makes InstallAsync throw, and the runner is expected to count that as
            // a failure.
            return result is { } value ? Task.FromResult(value) : throw new InvalidOperationException("broken installer");
        }
    }

    private sealed class Requirement(bool met) : IDependencyCheck
    {
        public string Name => "Requirement";
        /// <summary>
        /// An unmet requirement throws rather than returning false, and the run reports it as
        /// Blocked.
        /// </summary>
        public Task<bool> CheckAsync() => met ? Task.FromResult(true) : throw new PlatformNotSupportedException();
    }

    private FakeCheck Check(string name, bool satisfied, InstallResult? result = InstallResult.Success, bool fatal = true)
        => new(_calls, name, satisfied, result, fatal);

    [Fact]
    public async Task Run_InstallsWhatIsMissingInOrder_AndCollectsTheResults()
    {
        // The requirement is not logged. The satisfied check is checked but never installed, and
        // every unsatisfied check is installed in list order.
        var result = await new DependencyChecker([
            new Requirement(true),
            Check("present", true),
            Check("reboot", false, InstallResult.SuccessNeedReboot),
            Check("degraded", false, InstallResult.SuccessDegraded),
            Check("cancelled", false, InstallResult.Cancelled),
            Check("optional failure", false, InstallResult.Failure, fatal: false),
            Check("throws", false, null, fatal: false),
            Check("last", false)
        ]).RunAsync(new Progress());

        Assert.Equal(["check present", "check reboot", "install reboot", "check degraded", "install degraded",
            "check cancelled", "install cancelled", "check optional failure", "install optional failure",
            "check throws", "install throws", "check last", "install last"], _calls);
        // Non-fatal failures, including the installer that throws, are collected in Failed without
        // aborting the run. A plain Success result lands in no list.
        Assert.Equal((null, null), (result.Blocked, result.Aborted));
        Assert.Equal(["reboot"], result.RebootRequired);
        Assert.Equal(["degraded"], result.Degraded);
        Assert.Equal(["cancelled"], result.Cancelled);
        Assert.Equal(["optional failure", "throws"], result.Failed);
    }

    [Fact]
    public async Task Run_StopsAtAnUnmetRequirement_OrAFatalFailure()
    {
        // The call log checked at the end shows that the blocked run never reached the check after
        // it, and that the aborted run stopped right after installing the fatal check.
        var blocked = await new DependencyChecker([new Requirement(false), Check("after", false)]).RunAsync(new Progress());
        Assert.Equal("Requirement", blocked.Blocked);

        var aborted = await new DependencyChecker([Check("fatal", false, InstallResult.Failure), Check("after", false)]).RunAsync(new Progress());
        Assert.Equal("fatal", aborted.Aborted);
        Assert.Equal(["check fatal", "install fatal"], _calls);
    }

    [Fact]
    public void CreateChecks_PutsTheMediaEngineBeforeTheVlcCache_AndTheOptionalChecksOnlyWhenChosen()
    {
        // With both flags off, neither optional check appears; with both on, both appear. Every
        // bundled plug-in gets exactly one SystemPluginCheck.
        var plain = DependencyChecker.CreateChecks(false, false);
        var all = DependencyChecker.CreateChecks(true, true);

        Assert.True(plain.ToList().FindIndex(c => c is MediaEngineCheck) < plain.ToList().FindIndex(c => c is VlcPluginCacheCheck));
        Assert.DoesNotContain(plain, c => c is KLiteCodecPackCheck or WindowsMediaPlayerLegacyCheck);
        Assert.Contains(all, c => c is KLiteCodecPackCheck);
        Assert.Contains(all, c => c is WindowsMediaPlayerLegacyCheck);
        Assert.Equal(DependencyChecker.BundledPlugins.Length, plain.OfType<SystemPluginCheck>().Count());
    }
}
