using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// The result of an emulator install or update.
/// </summary>
/// <remarks>
/// A result indicating success is constructed as having a nonnull <see cref="InstalledEmulator"/>, but the value of the nullable <see cref="PluginResponse.Success"/> is immaterial.
/// </remarks>
public sealed class EmulatorInstallResult : PluginResponse
{
    /// <summary>
    /// The installed emulator if successful; otherwise, <c>null</c>.
    /// </summary>
    public IEmulator? InstalledEmulator { get; }

    /// <summary>
    /// Initializes an emulator result indicating failure.
    /// </summary>
    /// <param name="message">An explanation of the failure.</param>
    public EmulatorInstallResult(string message)
        : base(success: false, message: message)
    {
    }

    /// <summary>
    /// Initializes an emulator result indicating success.
    /// </summary>
    /// <param name="installedEmulator">The installed emulator, if any.</param>
    /// <param name="message">An optional message string.</param>
    /// <exception cref="ArgumentNullException">If <paramref name="installedEmulator"/> is <c>null</c>.</exception>
    public EmulatorInstallResult(IEmulator installedEmulator, string? message = default)
        : base(success: true, message: message)
    {
        // The success constructor requires an emulator, so InstalledEmulator being non-null is
        // what marks success.
        InstalledEmulator = installedEmulator ?? throw new ArgumentNullException(nameof(installedEmulator));
    }
}
