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
    Cancelled
}
