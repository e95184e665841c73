/*
 * A drive mount of one game, stamped with the game's Id by Game.AddNewMount and exported with it
 * in the GameID column.
 */
using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.SourceGenerators;

namespace Unbroken.ValtaLor.Windows.Data;

/// <summary>
/// A drive a game mounts before it starts.
/// </summary>
[DataItem]
public partial class Mount : DataItem, IMount
{
    [DataTableExport("GameID")] public string GameId { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to 'D' until a letter is set.
    /// </summary>
    [DataTableExport] public char DriveLetter { get; set; } = 'D';
    [DataTableExport] public string Filesystem { get; set; } = string.Empty;
    [DataTableExport] public string MountType { get; set; } = string.Empty;
    [DataTableExport] public string Path { get; set; } = string.Empty;
    [DataTableExport] public string Type { get; set; } = string.Empty;
}
