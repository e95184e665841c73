/*
 * Holds one playlist rule as field key, comparison key and value strings. GetMatches tests a
 * single game against it.
 */
namespace Unbroken.ValtaLor.Plugins.Data;

public interface IPlaylistFilter
{
    string PlaylistId { get; }
    string Value { get; set; }
    string FieldKey { get; set; }
    string ComparisonTypeKey { get; set; }
    bool GetMatches(IGame game);
}
