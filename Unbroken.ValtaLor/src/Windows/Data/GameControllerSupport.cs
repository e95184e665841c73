using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.SourceGenerators;

namespace Unbroken.ValtaLor.Windows.Data;

/// <summary>
/// Ties a game to a controller it supports, with an optional support level.
/// </summary>
[DataItem]
public partial class GameControllerSupport : DataItem
{
    [DataTableExport("GameID")] public string GameId { get; set; } = string.Empty;
    [DataTableExport("ControllerID")] public string ControllerId { get; set; } = string.Empty;
    [DataTableExport] public int? SupportLevel { get; set; }
}
