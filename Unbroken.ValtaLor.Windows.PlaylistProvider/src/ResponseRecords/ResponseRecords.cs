/*
 * Records filled by case-insensitive JSON deserialization; a Response with criteria becomes an
 * automatic playlist, otherwise one with games becomes a manual playlist.
 */
namespace Unbroken.ValtaLor.Windows.PlaylistProvider.ResponseRecords;

public record ResponseArray(Response[] data);

/// <summary>
/// A null PriorityRank places the list among random playlists; only SortAsc false, not null, makes
/// the arrangement descending.
/// </summary>
public record Response(
    int Id, string? Title, string? Subtitle, string? ListType, string? SortBy, bool? SortAsc,
    int? PriorityRank, int? MinimumItems, int? MaximumItems, IEnumerable<ResponseGame>? Games,
    IEnumerable<ResponseCriteria>? Criteria);

public record ResponseCriteria(string? Field, string? Comparison, string? Value);

public record ResponseGame(int? Id, string? Title, string? Platform);
