namespace Unbroken.ValtaLor.Plugins.Components.GameData;

/// <summary>
/// Alternate title information for a ValtaLor game.
/// </summary>
public sealed class GameAlternateName
{
    /// <summary>
    /// Creates an alternate title.
    /// </summary>
    /// <param name="name">Alternate title.</param>
    /// <param name="region">Region associated with the alternate title.</param>
    public GameAlternateName(string name, string? region = null)
    {
        // Only the name is required. A null region is stored as an empty string, so Region is
        // never null.
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        Name = name;
        Region = region ?? string.Empty;
    }

    /// <summary>
    /// Gets the alternate title.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Gets the region associated with the alternate title.
    /// </summary>
    public string Region { get; }
}
