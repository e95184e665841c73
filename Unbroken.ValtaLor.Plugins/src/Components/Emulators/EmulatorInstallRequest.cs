using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// Represents an emulator installation or update request.
/// </summary>
public sealed class EmulatorInstallRequest
{
    /// <summary>
    /// The emulator to update, if an update is requested; otherwise <c>null</c>.
    /// </summary>
    public IEmulator? ExistingEmulator { get; }

    /// <summary>
    /// The platform to which the emulator is being installed.
    /// </summary>
    public string Platform { get; }

    /// <summary>
    /// An action to report progress of the install or update.
    /// </summary>
    public Action<string?, string?, double?> ReportProgressAction { get; }

    /// <summary>
    /// A function to determine whether the ValtaLor user has cancelled the install or update.
    /// </summary>
    public Func<bool> ShouldCancelFunc { get; }

    /// <summary>
    /// <c>true</c> if ValtaLor should try to add a new emulator upon successful import;
    /// <c>false</c> if the emulator has already been added.
    /// </summary>
    /// <remarks>
    /// A requested update will always leave <see cref="ExistingEmulator"/> non-null.
    /// </remarks>
    public bool ShouldCreateEmulator { get; }

    /// <summary>
    /// The release to update to, if an update is requested; otherwise <c>null</c>.
    /// If specified, should be one of the releases returned by <see cref="IEmulatorInstallationCapability.GetInstallableVersions"/>.
    /// </summary>
    public EmulatorRelease? TargetRelease { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="EmulatorInstallRequest"/> class.
    /// </summary>
    /// <param name="platform">The platform to which the emulator is to be installed.</param>
    /// <param name="reportProgressAction">An action to report progress of the install or update.</param>
    /// <param name="cancelFunc">A function to determine whether the ValtaLor user has cancelled the install or update.</param>
    /// <param name="existingEmulator">The emulator to update, if an update is requested.</param>
    /// <param name="targetRelease">The release to update to, if an update is requested.</param>
    /// <param name="createEmulator">
    /// <c>true</c> if ValtaLor should try to add a new emulator upon successful import;
    /// <c>false</c> if the emulator has already been added.
    /// </param>
    /// <exception cref="ArgumentNullException">If any argument is improper. See specific arguments.</exception>
    public EmulatorInstallRequest(
        string platform,
        Action<string?, string?, double?> reportProgressAction,
        Func<bool> cancelFunc,
        IEmulator? existingEmulator = default,
        EmulatorRelease? targetRelease = default,
        bool createEmulator = true)
    {
        // Only the platform and the two callbacks are required. The constructor does not check the
        // existing emulator, the target release or the create flag against each other.
        Platform = platform ?? throw new ArgumentNullException(nameof(platform));
        ReportProgressAction = reportProgressAction ?? throw new ArgumentNullException(nameof(reportProgressAction));
        ShouldCancelFunc = cancelFunc ?? throw new ArgumentNullException(nameof(cancelFunc));
        ExistingEmulator = existingEmulator;
        TargetRelease = targetRelease;
        // The default is true, so a new emulator is added unless the caller says it already
        // exists.
        ShouldCreateEmulator = createEmulator;
    }
}
