using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.SourceGenerators;

namespace Unbroken.ValtaLor.Windows.Data;

/// <summary>
/// Places a platform, playlist or category under a parent platform, playlist or category.
/// </summary>
[DataItem]
public partial class Parent : DataItem, IParent
{
    [DataTableExport("ID")] public string Id { get; set; } = Guid.NewGuid().ToString();
    [DataTableExport] public string PlatformName { get; set; } = string.Empty;
    [DataTableExport("PlaylistID")] public string PlaylistId { get; set; } = string.Empty;
    [DataTableExport] public string PlatformCategoryName { get; set; } = string.Empty;
    [DataTableExport] public string ParentPlatformName { get; set; } = string.Empty;
    [DataTableExport("ParentPlaylistID")] public string ParentPlaylistId { get; set; } = string.Empty;
    [DataTableExport] public string ParentPlatformCategoryName { get; set; } = string.Empty;

    /// <summary>
    /// Only platforms are IPlatform records, so a playlist or category side resolves to null.
    /// </summary>
    public IPlatform? PlatformOrCategoryOrPlaylist => Root.DataManager?.GetPlatform(PlatformName);

    public IPlatform? ParentPlatformOrCategoryOrPlaylist => Root.DataManager?.GetPlatform(ParentPlatformName);
}
