using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.SourceGenerators;

namespace Unbroken.ValtaLor.Windows.Data;

/// <summary>
/// A controller of the library; AssociatedPlatforms holds platform names separated by ';'.
/// </summary>
[DataItem]
public partial class GameController : DataItem, IGameController
{
    [DataTableExport("ID")] public string Id { get; set; } = Guid.NewGuid().ToString();
    [DataTableExport] public string Name { get; set; } = string.Empty;
    [DataTableExport] public string Category { get; set; } = string.Empty;
    [DataTableExport] public string AssociatedPlatforms { get; set; } = string.Empty;
}
