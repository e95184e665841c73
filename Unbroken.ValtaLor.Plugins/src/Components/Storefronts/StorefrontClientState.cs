/*
 * Immutable report of a storefront client's installation state, with an optional executable path
 * and installation directory that are each either null or non-blank. The shared Unknown instance
 * is built through the same validating constructor.
 */
namespace Unbroken.ValtaLor.Plugins.Components.Storefronts;

/// <summary>Reports whether an optional storefront client is available.</summary>
public sealed class StorefrontClientState
{
    /// <summary>The unavailable state used when a provider has no affirmative client evidence.</summary>
    public static StorefrontClientState Unknown { get; } =
        new(StorefrontClientInstallationState.Unknown);

    public StorefrontClientState(
        StorefrontClientInstallationState installationState,
        string? executablePath = null,
        string? installationDirectory = null)
    {
        // Rejects enum values with no named member, such as a cast from an arbitrary integer,
        // before any property is set.
        if (!Enum.IsDefined(installationState))
            throw new ArgumentOutOfRangeException(nameof(installationState));
        // Either path may be null, but an empty or whitespace path throws.
        StorefrontContractGuard.ThrowIfNullOrWhiteSpaceWhenNotNull(executablePath, nameof(executablePath));
        StorefrontContractGuard.ThrowIfNullOrWhiteSpaceWhenNotNull(
            installationDirectory,
            nameof(installationDirectory));

        InstallationState = installationState;
        ExecutablePath = executablePath;
        InstallationDirectory = installationDirectory;
    }

    public StorefrontClientInstallationState InstallationState { get; }

    public string? ExecutablePath { get; }

    public string? InstallationDirectory { get; }
}
