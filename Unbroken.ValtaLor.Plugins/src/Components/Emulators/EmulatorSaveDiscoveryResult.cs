using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// Represents the result of a search for saves.
/// </summary>
public sealed class EmulatorSaveDiscoveryResult : PluginResponse
{
    /// <summary>
    /// Initializes a new instance of the <see cref="EmulatorSaveDiscoveryResult"/> class representing a success.
    /// </summary>
    /// <param name="saves">The <see cref="GameSaveBase"/> objects found in the search.</param>
    public EmulatorSaveDiscoveryResult(IEnumerable<GameSaveBase>? saves) : base(saves is not null)
    {
        // A null sequence means failure (base gets false) and leaves FoundSaves null; an empty
        // sequence is still a success with zero saves.
        if (saves is not null)
        {
            // Copies into a new collection so later changes to the caller's sequence do not alter
            // the result.
            FoundSaves = [.. saves];
        }
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="EmulatorSaveDiscoveryResult"/> class representing a failure.
    /// </summary>
    /// <param name="message">The human-readable message associated with the failure, if applicable.</param>
    public EmulatorSaveDiscoveryResult(string? message = null) : base(false, message)
    {

    }

    /// <summary>
    /// Gets the zero to several instances of <see cref="GameSaveBase"/> found by the save search.
    /// </summary>
    public IReadOnlyCollection<GameSaveBase> FoundSaves { get; }
}
