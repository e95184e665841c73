using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.SourceGenerators;

namespace Unbroken.ValtaLor.Windows.Data;

/// <summary>
/// The folder that holds one media type of a platform.
/// </summary>
[DataItem]
public partial class PlatformFolder : DataItem, IPlatformFolder
{
    [DataTableExport] public string MediaType { get; set; } = string.Empty;
    [DataTableExport] public string FolderPath { get; set; } = string.Empty;
    [DataTableExport] public string Platform { get; set; } = string.Empty;
}
