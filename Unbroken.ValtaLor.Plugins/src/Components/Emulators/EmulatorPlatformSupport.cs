namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// Describes emulator support for a platform.
/// </summary>
public sealed class EmulatorPlatformSupport
{
    /// <summary>
    /// A value indicating whether this emulator is recommended for the platform.
    /// </summary>
    public bool Recommended { get; }

    /// <summary>
    /// A value indicating whether this emulator supports the platform.
    /// </summary>
    public bool Supported { get; }

    /// <summary>
    /// Describes emulator support for a platform.
    /// </summary>
    /// <param name="supported">A value indicating whether this emulator supports the platform.</param>
    /// <param name="recommended">A value indicating whether this emulator is recommended for the platform.</param>
    public EmulatorPlatformSupport(bool supported, bool recommended)
    {
        // The two flags are stored as given; the constructor does not check that a recommended
        // platform is also supported.
        Supported = supported;
        Recommended = recommended;
    }
}
