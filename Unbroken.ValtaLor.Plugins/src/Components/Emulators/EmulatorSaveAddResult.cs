using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// Represents the result of a save add operation.
/// </summary>
public sealed class EmulatorSaveAddResult : PluginResponse
{
    /// <summary>
    /// Initializes a new instance of the <see cref="EmulatorSaveAddResult"/> class representing an error response.
    /// </summary>
    /// <param name="error">The error message to convey to the user in case of error, or <see langword="null"/> for success.</param>
    public EmulatorSaveAddResult(string? error) : base(false, error)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EmulatorSaveAddResult"/> class representing a success response.
    /// </summary>
    /// <param name="save">The save that was added to the emulator.</param>
    public EmulatorSaveAddResult(GameSaveBase save) : base(true)
    {
        // Only this constructor sets SaveAdded, so a success result always carries a save; the
        // error constructor leaves it null.
        SaveAdded = save ?? throw new ArgumentNullException(nameof(save));
    }

    /// <summary>
    /// Gets the <see cref="GameSaveBase"/> that was added to the emulator.
    /// </summary>
    /// <value>The <see cref="GameSaveBase"/> added, or <see langword="null"/> in case of error.</value>
    public GameSaveBase? SaveAdded { get; set; }
}
