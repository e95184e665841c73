/*
 * A custom field of one game, exported together with its game's Id in the GameID column.
 */
using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.SourceGenerators;

namespace Unbroken.ValtaLor.Windows.Data;

/// <summary>
/// A named value attached to one game.
/// </summary>
[DataItem]
public partial class CustomField : DataItem, ICustomField
{
    /// <summary>
    /// Game.AddNewCustomField sets this to the game's Id; it stays empty until then.
    /// </summary>
    [DataTableExport("GameID")] public string GameId { get; set; } = string.Empty;
    [DataTableExport] public string Name { get; set; } = string.Empty;
    [DataTableExport] public string Value { get; set; } = string.Empty;
}
