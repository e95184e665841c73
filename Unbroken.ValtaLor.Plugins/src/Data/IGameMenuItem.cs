using System.Collections.Generic;
using System.Drawing;

namespace Unbroken.ValtaLor.Plugins.Data;

/// <summary>
/// Represents a menu item that appears when you right click a game.
/// </summary>
public interface IGameMenuItem
{
    /// <summary>
    /// Display name of the item.
    /// </summary>
    string Caption { get; }

    /// <summary>
    /// Child items to be displayed in a hierarchical menu.
    /// This is displayed as a normal grouping, not a submenu with clickable parent.
    /// </summary>
    IEnumerable<IGameMenuItem> Children { get; }

    /// <summary>
    /// Gets whether the menu item would like to be enabled.
    /// If not, it will be grayed out and unclickable.
    /// </summary>
    bool Enabled { get; }

    /// <summary>
    /// Icon to display alongside the menu item.
    /// </summary>
    Image Icon { get; }

    /// <summary>
    /// Called when a user clicks this menu item. You can modify the games
    /// however you would like, they will save and update.
    /// For example, you could add a game to an existing playlist.
    /// </summary>
    void OnSelect(params IGame[] games);
}
