using ValtaLor.Windows.Installer.Services.Dependencies;

namespace ValtaLor.Tests.Installer;

public class BundledPluginRulesTests
{
    /// <summary>
    /// A check's run compares against the installer's own release version only; these target versions
    /// can't be reached through one.
    /// </summary>
    [Fact]
    public void SemanticVersion_ComparesNumbersAndPrereleases()
    {
        Assert.True(BundledComponentCheck.IsTargetApplicationVersionCompatible("1.10.0", "1.9.0"));
        Assert.False(BundledComponentCheck.IsTargetApplicationVersionCompatible("2.0.0-beta", "2.0.0"));
        Assert.False(BundledComponentCheck.IsTargetApplicationVersionCompatible("2.0.0-beta.2", "2.0.0-beta.10"));
        Assert.False(BundledComponentCheck.IsTargetApplicationVersionCompatible("2.0.0-2", "2.0.0-beta"));
        Assert.True(BundledComponentCheck.IsTargetApplicationVersionCompatible("2.0.0", "2.0.0+build.5"));
        Assert.Throws<FormatException>(() => BundledComponentCheck.IsTargetApplicationVersionCompatible("13.22", "1.0.0"));
    }
}
