namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// A result indicating whether an emulator update is available.
/// </summary>
public sealed class EmulatorUpdateCheckResult
{
    /// <summary>
    /// A value that indicates whether an update is available.
    /// </summary>
    public bool IsUpdateAvailable => Disposition == EmulatorUpdateDisposition.UpdateAvailable;

    /// <summary>
    /// The decision made by ValtaLor core or by an implementation that handled its version comparison entirely.
    /// </summary>
    public EmulatorUpdateDisposition Disposition { get; }

    /// <summary>
    /// A list of versions that can be installed for update.
    /// The most recent update, <see cref="TargetVersion"/>, is first.
    /// </summary>
    public IReadOnlyList<EmulatorRelease> InstallableVersions { get; }

    /// <summary>
    /// The emulator's installed version.
    /// </summary>
    public EmulatorInstalledVersion InstalledVersion { get; }

    /// <summary>
    /// The version installable by the update, if an update is available; otherwise <c>null</c>.
    /// </summary>
    public EmulatorRelease? TargetVersion { get; }

    /// <summary>
    /// The relationship between this result's <see cref="InstalledVersion"/> and another version.
    /// </summary>
    public EmulatorVersionRelation VersionRelation { get; }

    /// <summary>
    /// Initializes an instance of <see cref="EmulatorUpdateCheckResult"/>.
    /// </summary>
    /// <param name="installedVersion">
    /// The emulator's installed version.
    /// </param>
    /// <param name="installableVersions">
    /// A list of versions that can be installed for update.
    /// The most recent update, <paramref name="targetVersion"/>, must be first.
    /// </param>
    /// <param name="targetVersion">
    /// The version installable by the update, if an update is available; otherwise <c>null</c>.
    /// Must be a member of the <paramref name="installableVersions"/>.
    /// </param>
    /// <param name="versionRelation">
    /// The relationship between <paramref name="installedVersion"/> and <paramref name="targetVersion"/>.
    /// </param>
    /// <param name="disposition">The result's final disposition.</param>
    /// <exception cref="ArgumentException">If an available or suppressed update lacks a target release.</exception>
    public EmulatorUpdateCheckResult(
        EmulatorInstalledVersion installedVersion,
        IReadOnlyList<EmulatorRelease> installableVersions,
        EmulatorRelease? targetVersion,
        EmulatorVersionRelation versionRelation,
        EmulatorUpdateDisposition disposition)
    {
        // UpdateAvailable and Suppressed require a target release. The rule that the target must
        // be first in InstallableVersions is not enforced here.
        if (disposition is EmulatorUpdateDisposition.UpdateAvailable or EmulatorUpdateDisposition.Suppressed
            && targetVersion is null)
        {
            throw new ArgumentException(
                "An available or suppressed update requires a target release.",
                nameof(targetVersion));
        }

        InstalledVersion = installedVersion ?? throw new ArgumentNullException(nameof(installedVersion));
        // The list is stored by reference without copying or checking for null elements.
        InstallableVersions = installableVersions ?? throw new ArgumentNullException(nameof(installableVersions));
        TargetVersion = targetVersion;
        VersionRelation = versionRelation;
        Disposition = disposition;
    }

    /// <summary>
    /// Creates a result.
    /// </summary>
    /// <remarks>
    /// This convenience method assumes that any installable version different from <paramref name="installedVersion"/>'s
    /// <see cref="EmulatorInstalledVersion.Value"/> is an update, and that its version relations are unknown.
    /// If such version assumptions proves problematic in practice, this method, or ValtaLor's usage of it, may change.
    /// </remarks>
    /// <param name="installedVersion">
    /// The emulator's installed version.
    /// </param>
    /// <param name="installableVersions">A list of versions that can be installed for update.</param>
    /// <exception cref="ArgumentNullException">If <paramref name="installedVersion"/> is <c>null</c>.</exception>
    public static EmulatorUpdateCheckResult CreateUsingVersionLabelComparison(
        EmulatorInstalledVersion installedVersion,
        IEnumerable<EmulatorRelease>? installableVersions)
    {
        // A null sequence becomes an empty list, which leads to no target and NoUpdateAvailable.
        var versions = installableVersions?.ToList() ?? [];

        // The first release is treated as the newest and becomes the target.
        var targetVersion = versions.FirstOrDefault();
        // The installed value is compared with the release Label, not its Identifier, ignoring
        // case. An unknown installed version always counts as an update. For example, an installed
        // "1.2" against a target label "1.3" is an update, but "v1.3" against "V1.3" is not.
        var isUpdateAvailable = targetVersion is not null
            && (!installedVersion.IsKnown || !installedVersion.Value!.Equals(targetVersion.Label, StringComparison.InvariantCultureIgnoreCase));
        // Equivalent is reported only when a target exists, the installed version is known, and the
        // labels matched; every other case is Unknown.
        var versionRelation = targetVersion is null || !installedVersion.IsKnown || isUpdateAvailable
            ? EmulatorVersionRelation.Unknown
            : EmulatorVersionRelation.Equivalent;
        // This convenience method never returns Suppressed.
        var disposition = isUpdateAvailable
            ? EmulatorUpdateDisposition.UpdateAvailable
            : EmulatorUpdateDisposition.NoUpdateAvailable;

        return new(installedVersion, versions, targetVersion, versionRelation, disposition);
    }

    /// <summary>
    /// Creates a result using ValtaLor's default label-based version assumption.
    /// </summary>
    /// <param name="request">The update-check request being handled.</param>
    /// <param name="versionProvider">The installed-version capability used for comparison.</param>
    /// <param name="installer">
    /// The installation capability whose <see cref="IEmulatorInstallationCapability.GetInstallableVersions()"/>
    /// method supplies the installable versions.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// If <paramref name="request"/>, <paramref name="versionProvider"/>, or <paramref name="installer"/> is <see langword="null"/>.
    /// </exception>
    public static EmulatorUpdateCheckResult CreateUsingVersionLabelComparison(
        EmulatorUpdateCheckRequest request,
        IEmulatorVersionCapability versionProvider,
        IEmulatorInstallationCapability installer)
    {
        // All three arguments are checked before GetInstalledVersion or GetInstallableVersions is
        // called.
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(versionProvider);
        ArgumentNullException.ThrowIfNull(installer);

        // The version is read from request.ApplicationPath, which may be a temporary copy rather
        // than the emulator's own path.
        return CreateUsingVersionLabelComparison(
            versionProvider.GetInstalledVersion(request.ApplicationPath),
            installer.GetInstallableVersions());
    }
}
