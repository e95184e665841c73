/*
 * Immutable request and result types for paging through a provider's game catalog. They cover a
 * platform identity, a request limited to 1 to 100 items per page with an optional continuation
 * token, and one completion-time statistic. A page carries games, media, diagnostics and the token
 * for the next page. Ids and tokens are checked through GameDataContractGuard.Id, and collections
 * pass through GameDataContractGuard.Copy before they are stored.
 */
namespace Unbroken.ValtaLor.Plugins.Components.GameData;

/// <summary>Identifies a platform in a provider catalog.</summary>
public sealed class GameCatalogPlatform
{
    public GameCatalogPlatform(string platformId, string name)
    {
        // The platform id goes through the shared guard, while the name only has to contain
        // non-whitespace text.
        GameDataContractGuard.Id(platformId, nameof(platformId), 1024);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        PlatformId = platformId;
        Name = name;
    }

    public string PlatformId { get; }
    public string Name { get; }
}

/// <summary>Requests a bounded page of games or all platforms.</summary>
public sealed class GameCatalogRequest
{
    /// <summary>
    /// Starts at 1, so a request built without setting AttemptNumber reports 1.
    /// </summary>
    private int attemptNumber = 1;

    public GameCatalogRequest(
        string? platformId = null,
        int pageSize = 100,
        string? continuationToken = null)
    {
        // A null platform id skips the check, and a non-null one is checked the same way as in
        // GameCatalogPlatform.
        if (platformId is not null)
            GameDataContractGuard.Id(platformId, nameof(platformId), 1024);
        // Page size must lie in 1..100 inclusive: 0 or 101 throws ArgumentOutOfRangeException and
        // 100 is accepted, so the default of 100 sits at the upper bound.
        ArgumentOutOfRangeException.ThrowIfLessThan(pageSize, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(pageSize, 100);
        // A continuation token is optional; when present it is passed to the guard with 4096
        // instead of the 1024 used for platform ids.
        if (continuationToken is not null)
            GameDataContractGuard.Id(continuationToken, nameof(continuationToken), 4096);
        PlatformId = platformId;
        PageSize = pageSize;
        ContinuationToken = continuationToken;
    }

    public string? PlatformId { get; }
    public int PageSize { get; }
    public string? ContinuationToken { get; }

    public int AttemptNumber
    {
        get => attemptNumber;
        // Only values of 1 or more are stored; setting AttemptNumber = 0 or -1 throws.
        init
        {
            if (value <= 0) throw new ArgumentOutOfRangeException(nameof(value));
            attemptNumber = value;
        }
    }
}

/// <summary>Returns one opaque batch of catalog metadata.</summary>
public sealed class GameCatalogPage
{
    public GameCatalogPage(
        IReadOnlyCollection<GameMetadata> games,
        IReadOnlyCollection<GameMediaCatalog>? media = null,
        string? nextPageToken = null,
        bool isPageComplete = true,
        IReadOnlyCollection<GameDataDiagnostic>? diagnostics = null)
    {
        if (nextPageToken is not null)
            GameDataContractGuard.Id(nextPageToken, nameof(nextPageToken), 4096);
        // Games are copied first and each one's release date is validated afterwards, so one bad
        // date makes the whole constructor throw.
        Games = GameDataContractGuard.Copy(games, nameof(games));
        foreach (GameMetadata game in Games)
            game.ValidateReleaseDate();
        // Omitted media and diagnostics become empty collections before copying, so neither
        // property is null.
        Media = GameDataContractGuard.Copy(media ?? [], nameof(media));
        NextPageToken = nextPageToken;
        IsPageComplete = isPageComplete;
        Diagnostics = GameDataContractGuard.Copy(diagnostics ?? [], nameof(diagnostics));
    }

    public IReadOnlyCollection<GameMetadata> Games { get; }
    public IReadOnlyCollection<GameMediaCatalog> Media { get; }
    public string? NextPageToken { get; }
    public bool IsPageComplete { get; }
    public IReadOnlyCollection<GameDataDiagnostic> Diagnostics { get; }
    /// <summary>
    /// Retry is the only member that can be set outside the constructor, through an object
    /// initializer; it stays null unless set.
    /// </summary>
    public GameDataRetry? Retry { get; init; }
}

/// <summary>Describes one completion-time statistic for a game.</summary>
public sealed class GameCompletionTime
{
    public string? ModeId { get; init; }
    /// <summary>
    /// Outcome must appear in every object initializer; mode, median and sample count may be left
    /// null.
    /// </summary>
    public required string Outcome { get; init; }
    public TimeSpan? Median { get; init; }
    public int? SampleCount { get; init; }
}
