using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// An add command to add a save to a given emulator.
/// </summary>
public sealed class EmulatorSaveAddRequest
{
    /// <summary>
    /// Gets or sets the <see cref="IEmulator"/> to receive the new save.
    /// </summary>
    public required IEmulator Emulator { get; set; }

    /// <summary>
    /// Gets or sets the optional file location to copy the save to.
    /// </summary>
    /// <remarks>
    /// If set, an implementation is expected to copy the specified save to this location. If not set (the default,) an implementation
    /// should put it in a directory known to be part of the emulator launch detection (thus a directory mapped,) which is likely to be
    /// based on <see cref="Emulator"/> and <see cref="SaveToAdd"/>.
    /// </remarks>
    public string? DestinationFileLocation { get; set; }

    /// <summary>
    /// Gets or sets a function that is used when a pre-existing file is found at the target destination.
    /// </summary>
    /// <returns>A <see cref="Func{TResult}"/> that will be executed when an existing file is found at the target destination.</returns>
    /// <remarks>
    /// This function must return <see langword="true"/> if the pre-existing file should be replaced, or <see langword="false"/>.
    /// </remarks>
    public required Func<GameSaveBase, bool> ShouldReplaceSaveFunc { get; set; }

    /// <summary>
    /// Gets or sets the <see cref="GameSaveBase"/> to add to the <see cref="Emulator"/>.
    /// </summary>
    public required GameSaveBase SaveToAdd { get; set; }
}
