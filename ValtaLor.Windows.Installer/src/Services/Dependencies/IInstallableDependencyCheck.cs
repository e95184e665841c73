using System.Threading.Tasks;

namespace ValtaLor.Windows.Installer.Services.Dependencies;

/// <summary>
/// A dependency check that also is capable of installing its own dependency.
/// </summary>
public interface IInstallableDependencyCheck : IDependencyCheck
{
    /// <summary>
    /// Determines if installation failure should be treated as fatal.
    /// </summary>
    bool IsFailureFatal => true;

    /// <summary>
    /// Gets if dependency should be skipped is it's already installed.
    /// </summary>
    bool IsOptional { get; }

    /// <summary>
    /// Gets if dependency might take a while to install.
    /// </summary>
    bool IsSlow { get; }

    /// <summary>
    /// Run installer.
    /// </summary>
    Task<InstallResult> InstallAsync(IProgress<string> progress);
}
