namespace Unbroken.ValtaLor.Plugins.Components.GameData;

/// <summary>
/// A batch request for cached metadata and/or media.
/// </summary>
public sealed class GameMediaRequest
{
    /// <summary>
    /// Starts at 1, so a request created without AttemptNumber counts as the first attempt.
    /// </summary>
    private int attemptNumber = 1;
    private IReadOnlyCollection<string> regionPriorities = [];

    /// <summary>
    /// Creates a request.
    /// </summary>
    /// <param name="gameIds">ValtaLor game IDs whose metadata or media are requested.</param>
    /// <param name="mediaTypes">Requested media type IDs.</param>
    public GameMediaRequest(IReadOnlyCollection<string> gameIds, IReadOnlyCollection<string>? mediaTypes)
    {
        GameIds = GameDataContractGuard.CopyIds(gameIds, nameof(gameIds));
        // An empty collection throws because null already means every media type; an empty list
        // would otherwise be ambiguous with "none".
        if (mediaTypes is not null && mediaTypes.Count == 0)
        {
            throw new ArgumentException("Request at least one media type, or null for all media.",
                nameof(mediaTypes));
        }

        // Null is kept as null so that it still means all media; any list that is given must have
        // no blank entries.
        MediaTypes = mediaTypes is null ? null : GameDataContractGuard.CopyStrings(mediaTypes, nameof(mediaTypes));
    }

    /// <summary>
    /// Gets ValtaLor-owned game IDs whose metadata or media are requested.
    /// </summary>
    public IReadOnlyCollection<string> GameIds { get; }

    /// <summary>
    /// Gets the one-based attempt number of this request.
    /// </summary>
    public int AttemptNumber
    {
        get => attemptNumber;
        init
        {
            // The attempt number is one-based, so zero and negative values throw.
            if (value <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            attemptNumber = value;
        }
    }

    /// <summary>
    /// Gets requested media type IDs, or null for every media type the provider supports.
    /// </summary>
    public IReadOnlyCollection<string>? MediaTypes { get; }

    /// <summary>
    /// Gets the region requested by the caller. Providers may still return other regions.
    /// </summary>
    public string? Region { get; init; }

    /// <summary>
    /// Gets or initializes preferred regions in priority order.
    /// </summary>
    public IReadOnlyCollection<string> RegionPriorities
    {
        get => regionPriorities;
        init => regionPriorities = GameDataContractGuard.CopyStrings(value, nameof(value));
    }
}
