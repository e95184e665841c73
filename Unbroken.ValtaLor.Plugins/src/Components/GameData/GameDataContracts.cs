namespace Unbroken.ValtaLor.Plugins.Components.GameData;

/// <summary>Defines the optional capability for metadata lookup.</summary>
public interface IGameMetadataCapability
{
    /// <summary>Gets metadata for the requested games.</summary>
    /// <param name="cancellationToken">A token that cancels the operation.</param>
    /// <returns>A task that returns the metadata result.</returns>
    Task<GameMetadataResult> GetMetadataAsync(
        GameMetadataRequest request,
        CancellationToken cancellationToken);

    /// <summary>Whether AutoLBP may order this source ahead of installed-game metadata.</summary>
    bool SupportsMetadataPriority => true;
}

/// <summary>Defines the source descriptor exposed by the game-data capability.</summary>
public sealed class GameDataSourceDescriptor
{
    /// <summary>
    /// Defaults to 100, the same upper limit as catalog page sizes; the init accessor accepts only
    /// positive values.
    /// </summary>
    private int maximumBatchSize = 100;

    public GameDataSourceDescriptor(string sourceId, Models.Localization.PluginText displayName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        ArgumentNullException.ThrowIfNull(displayName);
        // Same ID rule as discovery sources: at most 128 characters, starting with a lowercase
        // letter or digit, then also '.', '_' or '-'.
        if (sourceId.Length > 128 ||
            !IsAlphaNumeric(sourceId[0]) ||
            sourceId.Any(c => !(IsAlphaNumeric(c) || c is '.' or '_' or '-')))
            throw new ArgumentException("Invalid game data source ID.", nameof(sourceId));
        SourceId = sourceId;
        DisplayName = displayName;
    }

    public string SourceId { get; }

    public string? GameIdNamespace { get; init; }

    public Models.Localization.PluginText DisplayName { get; }

    public string? IconResourceId { get; init; }

    public int MaximumBatchSize
    {
        get => maximumBatchSize;
        init
        {
            if (value <= 0)
                throw new ArgumentOutOfRangeException(nameof(value));
            maximumBatchSize = value;
        }
    }

    private static bool IsAlphaNumeric(char value) =>
        value is >= 'a' and <= 'z' or >= '0' and <= '9';
}

/// <summary>Describes matching information supplied with a match request.</summary>
public sealed class GameMatchRequest
{
    private IReadOnlyCollection<GameExternalId> externalIds = [];
    private IReadOnlyCollection<string> alternateTitles = [];
    private IReadOnlyCollection<string> alternatePlatformNames = [];

    public GameMatchRequest(string title)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        Title = title;
    }

    public string Title { get; }
    public string? Platform { get; init; }

    public IReadOnlyCollection<string> AlternatePlatformNames
    {
        get => alternatePlatformNames;
        // The strings are copied through the guard, so the caller's collection can change
        // afterwards without affecting this request.
        init => alternatePlatformNames = GameDataContractGuard.CopyStrings(
            value, nameof(value));
    }

    public string? ApplicationPath { get; init; }

    public string? Region { get; init; }

    public IReadOnlyCollection<string> AlternateTitles
    {
        get => alternateTitles;
        init => alternateTitles = GameDataContractGuard.CopyStrings(value, nameof(value));
    }

    public IReadOnlyCollection<GameExternalId> ExternalIds
    {
        get => externalIds;
        // ExternalIds starts empty and is never null; a value set here is copied.
        init => externalIds = GameDataContractGuard.Copy(value, nameof(value));
    }
}

/// <summary>Represents an auto-matching candidate.</summary>
public sealed class GameMatchCandidate
{
    public GameMatchCandidate(string gameId, string title)
    {
        // Game IDs go through their own guard rather than the general Id check used for platforms.
        GameDataContractGuard.GameId(gameId, nameof(gameId));
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        GameId = gameId;
        Title = title;
    }

    public string GameId { get; }
    public string Title { get; }
    public string? Platform { get; init; }
    public string? Region { get; init; }
    public int? ReleaseYear { get; init; }
    public bool IsExact { get; init; }
}

/// <summary>Defines the matching result for a set of candidate data.</summary>
public sealed class GameMatchResult
{
    private IReadOnlyCollection<GameExternalId> externalIds = [];

    public GameMatchResult(
        IReadOnlyCollection<GameMatchCandidate> candidates,
        bool isComplete = true,
        IReadOnlyCollection<GameDataDiagnostic>? diagnostics = null)
    {
        Candidates = GameDataContractGuard.Copy(candidates, nameof(candidates));
        IsComplete = isComplete;
        Diagnostics = GameDataContractGuard.Copy(diagnostics ?? [], nameof(diagnostics));
    }

    public IReadOnlyCollection<GameExternalId> ExternalIds
    {
        get => externalIds;
        // ExternalIds is optional and set separately from the candidates; when it is not set it
        // stays empty.
        init => externalIds = GameDataContractGuard.Copy(value, nameof(value));
    }

    public IReadOnlyCollection<GameMatchCandidate> Candidates { get; }

    public bool IsComplete { get; }

    public IReadOnlyCollection<GameDataDiagnostic> Diagnostics { get; }
}

/// <summary>Defines the matching operation for the source-supplied match capability.</summary>
public interface IGameMatchCapability
{
    /// <summary>
    /// Attempts to produce matching candidates for the given request.
    /// Returns a task that represents the asynchronous operation, returning a <see cref="GameMatchResult"/> with the candidates found for the request.
    /// </summary>
    /// <param name="cancellationToken">A token to observe for cancellation requests.</param>
    Task<GameMatchResult> FindMatchesAsync(
        GameMatchRequest request,
        CancellationToken cancellationToken);

    /// <summary>
    /// Determines whether the specified platform is supported, using the platform name and any alternate names provided.
    /// Returns a task that represents the asynchronous operation, returning <see langword="true"/> if the platform is supported; otherwise, <see langword="false"/>.
    /// </summary>
    /// <param name="platform">The primary platform name to check for support.</param>
    /// <param name="alternateNames">A collection of alternate names for the platform to be considered during the support check.</param>
    /// <param name="cancellationToken">A token to observe for cancellation requests. The operation will be aborted if cancellation is requested.</param>
    Task<bool> IsPlatformSupportedAsync(
        string platform,
        IReadOnlyCollection<string> alternateNames,
        CancellationToken cancellationToken)
    {
        // This default supports every platform, but it still honours a cancellation that has
        // already been requested before returning.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(true);
    }
}

/// <summary>Requests metadata for the provided products.</summary>
public sealed class GameMetadataRequest
{
    private int attemptNumber = 1;

    public GameMetadataRequest(IReadOnlyCollection<string> gameIds)
    {
        // The IDs are validated and copied, so the request does not change if the caller later
        // changes the source list.
        GameIds = GameDataContractGuard.CopyIds(gameIds, nameof(gameIds));
    }

    public IReadOnlyCollection<string> GameIds { get; }

    public int AttemptNumber
    {
        get => attemptNumber;
        init
        {
            // Attempt numbers start at 1; zero and negative values throw.
            if (value <= 0) throw new ArgumentOutOfRangeException(nameof(value));
            attemptNumber = value;
        }
    }
}
