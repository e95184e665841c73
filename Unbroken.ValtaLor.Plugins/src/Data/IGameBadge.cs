using System.Drawing;

namespace Unbroken.ValtaLor.Plugins.Data;

/// <summary>
/// Represents a badge used to mark games based on some custom condition.
/// </summary>
public interface IGameBadge
{
    /// <summary>
    /// The display name used for the badge, e.g., "Unplayed".
    /// </summary>
    string Name { get; }
    /// <summary>
    /// The unique ID for the badge, e.g., "yourpluginname-unplayed".
    /// </summary>
    string UniqueId { get; }
    /// <summary>
    /// The default icon image for the badge.
    /// </summary>
    Image DefaultIcon { get; }
    /// <summary>
    /// Indicates the sort order when multiple badges exist for a game.
    /// </summary>
    int Index { get; set; }

    /// <summary>
    /// Gets whether this badge will be applied to the specified game.
    /// For example, this may return true if a game has never been played.
    /// </summary>
    bool GetAppliesToGame(IGame game);
}
