using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// Holds the emulator and the path used to read its installed version. UsesExplicitApplicationPath
/// records which constructor was used.
/// </summary>
public sealed class EmulatorUpdateCheckRequest
{
    /// <summary>
    /// The emulator to check.
    /// </summary>
    public IEmulator Emulator { get; }

    /// <summary>
    /// The path used to find the installed version.
    ///
    /// This usually matches <see cref="IEmulator.ApplicationPath"/>.
    /// It may instead name a temporary local downloaded or extracted copy from which the installed version can be determined.
    /// </summary>
    public string ApplicationPath { get; }

    /// <summary>
    /// Indicates whether <see cref="ApplicationPath"/> was supplied explicitly instead of
    /// defaulting to <see cref="Emulator"/>'s installed application path.
    /// </summary>
    internal bool UsesExplicitApplicationPath { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="EmulatorUpdateCheckRequest"/> class.
    /// </summary>
    /// <param name="emulator">The emulator to check.</param>
    /// <exception cref="ArgumentNullException">If <paramref name="emulator"/> is <see langword="null"/>.</exception>
    public EmulatorUpdateCheckRequest(IEmulator emulator)
        : this(emulator, emulator?.ApplicationPath, usesExplicitApplicationPath: false)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EmulatorUpdateCheckRequest"/> class.
    /// </summary>
    /// <param name="emulator">The emulator to check.</param>
    /// <param name="applicationPath">
    /// The path used to find the installed version.
    /// This usually matches <see cref="IEmulator.ApplicationPath"/>.
    /// It may instead name a temporary local downloaded or extracted copy from which the installed version can be determined.
    /// </param>
    /// <exception cref="ArgumentNullException">If <paramref name="emulator"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">If <paramref name="applicationPath"/> is empty, consists of only white-space characters, or is <see langword="null"/>.</exception>
    public EmulatorUpdateCheckRequest(IEmulator emulator, string applicationPath)
        : this(emulator, applicationPath, usesExplicitApplicationPath: true)
    {
    }

    EmulatorUpdateCheckRequest(IEmulator emulator, string? applicationPath, bool usesExplicitApplicationPath)
    {
        // The emulator is checked first, so a null emulator is reported ahead of a missing path.
        ArgumentNullException.ThrowIfNull(emulator);
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationPath);

        Emulator = emulator;
        ApplicationPath = applicationPath;
        UsesExplicitApplicationPath = usesExplicitApplicationPath;
    }
}
