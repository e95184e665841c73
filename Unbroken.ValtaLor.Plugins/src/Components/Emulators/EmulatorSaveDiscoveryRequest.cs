using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// A request supplied to an <see cref="IEmulatorSaveCapability"/>.
/// </summary>
public sealed class EmulatorSaveDiscoveryRequest
{
    /// <summary>
    /// Gets or sets the <see cref="IAdditionalApplication"/> instances to be run with the emulator.
    /// </summary>
    /// <value>The additional applications to be run with the emulator.</value>
    public required IReadOnlyCollection<IAdditionalApplication> AdditionalApplications { get; set; }

    /// <summary>
    /// Gets the command line for the emulator.
    /// </summary>
    /// <value>The command line for the emulator.</value>
    public string? CommandLine { get; set; }

    /// <summary>
    /// Gets or sets the <see cref="IEmulator"/> to discover saves for.
    /// </summary>
    public required IEmulator Emulator { get; set; }

    /// <summary>
    /// Gets or sets the games associated with this emulation launch.
    /// </summary>
    public required IReadOnlyCollection<IGame> Games { get; set; }
}
