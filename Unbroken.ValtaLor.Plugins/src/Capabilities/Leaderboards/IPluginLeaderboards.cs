/*
 * Plain init-only data for leaderboard queries and rows, with no validation; a request defaults to
 * the "all-time" period, no game filter, and all accounts.
 */
namespace Unbroken.ValtaLor.Plugins.Capabilities.Leaderboards;

public sealed class LeaderboardRequest
{
    public string PeriodId { get; init; } = "all-time";
    public string? GameId { get; init; }
    public bool CurrentAccountOnly { get; init; }
}

public sealed class LeaderboardEntry
{
    public string? AccountId { get; init; }
    /// <summary>
    /// DisplayName is the only member the compiler forces an object initializer to set; every other
    /// field may stay null.
    /// </summary>
    public required string DisplayName { get; init; }
    public long? Rank { get; init; }
    public decimal? Score { get; init; }
    public string? InGameName { get; init; }
    public DateTimeOffset? RecordedAt { get; init; }
    public Uri? WebUri { get; init; }
    public Uri? AvatarUri { get; init; }
}
