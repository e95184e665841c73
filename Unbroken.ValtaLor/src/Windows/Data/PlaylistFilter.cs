using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.SourceGenerators;

namespace Unbroken.ValtaLor.Windows.Data;

/// <summary>
/// A rule of an auto-populated playlist: the game field named FieldKey compared with Value, as
/// ComparisonTypeKey says ("Is", "IsNot", "Contains"), ignoring case.
/// </summary>
[DataItem]
public partial class PlaylistFilter : DataItem, IPlaylistFilter
{
    [DataTableExport("PlaylistID")] public string PlaylistId { get; set; } = string.Empty;
    [DataTableExport] public string Value { get; set; } = string.Empty;
    [DataTableExport] public string FieldKey { get; set; } = string.Empty;
    [DataTableExport] public string ComparisonTypeKey { get; set; } = string.Empty;

    public bool GetMatches(IGame game)
    {
        var field = typeof(IGame).GetProperty(FieldKey)?.GetValue(game)?.ToString() ?? string.Empty;
        return ComparisonTypeKey switch
        {
            "Contains" => field.Contains(Value, StringComparison.OrdinalIgnoreCase),
            "IsNot" => !field.Equals(Value, StringComparison.OrdinalIgnoreCase),
            _ => field.Equals(Value, StringComparison.OrdinalIgnoreCase),
        };
    }
}
