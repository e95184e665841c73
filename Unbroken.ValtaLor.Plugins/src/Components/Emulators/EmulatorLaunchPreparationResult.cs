namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// Represents the result of an emulator launch preparation request.
/// </summary>
/// <param name="success">
/// <see langword="true"/> if the preparation request was successfully handled by the plugin;
/// otherwise <see langword="false"/>.
/// </param>
/// <param name="message">The human-readable message associated with the result, if applicable.</param>
public sealed class EmulatorLaunchPreparationResult(bool success, string? message = null) : PluginResponse(success, message)
{
    /// <summary>
    /// Gets or sets the custom window class used when launching the emulator in borderless fullscreen.
    /// </summary>
    /// <returns>
    /// The custom window class name, or <see langword="null"/> to allow ValtaLor to process the command line.
    /// </returns>
    public string? BorderlessFullscreenWindowClass { get; set; }

    /// <summary>
    /// Gets or sets the new command line arguments to use for the emulator.
    /// </summary>
    /// <returns>
    ///     The new command line arguments to use for the emulator if <see cref="IEmulatorLaunchPreparationCapability.PrepareEmulatorForLaunch"/>
    ///     was handled and needs to modify the command line. If this value is <see langword="null" />, the command line arguments
    ///     remain what was originally specified.
    /// </returns>
    public string? NewCommandLine { get; set; }

    /// <summary>
    /// Gets or sets a disposable resource object that represents one or more resources prepared during emulator launch that must
    /// be disposed of when the emulator exits.
    /// </summary>
    /// <returns>
    /// A <see cref="IDisposable"/> that will be disposed of when the emulator exits, or <see langword="null"/> if no resources
    /// require disposal.
    /// </returns>
    /// <remarks>
    /// This property is usually useful when preparing a virtual drive or writing to a temporary file that is used during emulator
    /// launch. This will usually not be useful with emulators that also run on Windows. In that case, simple temporary file creation is
    /// sufficient for launching.
    /// </remarks>
    public IDisposable? LaunchResources { get; set; }
}
