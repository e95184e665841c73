using System.Collections.ObjectModel;
using Unbroken.ValtaLor.Plugins.Models;
using Unbroken.ValtaLor.Plugins.Models.Diagnostics;
using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Components.GameData;

/// <summary>
/// Metadata returned for one ValtaLor game.
/// </summary>
public sealed class GameMetadata
{
    /// <summary>
    /// Creates metadata for the ValtaLor game identified by <paramref name="gameId"/>.
    /// </summary>
    /// <param name="gameId">ValtaLor game ID.</param>
    public GameMetadata(string gameId)
    {
        // GameId is checked before it is stored, so an instance never holds a blank ID, an ID with
        // control characters or an ID longer than GameDataContractGuard.MaximumGameIdLength.
        GameDataContractGuard.GameId(gameId, nameof(gameId));
        GameId = gameId;
    }

    /// <summary>
    /// Gets the ValtaLor game ID.
    /// </summary>
    public string GameId { get; }

    /// <summary>
    /// Gets the display title for the metadata.
    /// </summary>
    public string? Title { get; init; }

    /// <summary>
    /// Gets the normalized sort title for the metadata.
    /// </summary>
    public string? SortTitle { get; init; }

    /// <summary>
    /// Gets the metadata provider's public store page for this game.
    /// </summary>
    public Uri? StorePageUri { get; init; }

    /// <summary>
    /// Gets the platform name associated with the metadata.
    /// </summary>
    public string? Platform { get; init; }

    /// <summary>
    /// Gets the platform ID associated with the metadata.
    /// </summary>
    public string? PlatformId
    {
        get => platformId;
        init
        {
            // Null means the platform ID was not supplied; any value that is supplied must pass
            // the same bounded, control-character-free rule as other IDs.
            if (value is not null)
            {
                GameDataContractGuard.Id(value, nameof(value));
            }

            platformId = value;
        }
    }

    private string? platformId;

    /// <summary>
    /// Gets a description of the game.
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// Gets or initializes companies that developed the game.
    /// </summary>
    public IReadOnlyCollection<string> Developers
    {
        get => developers;
        // The incoming collection is copied into a read-only list, so later changes by the caller
        // are not seen here; null, blank or whitespace entries throw.
        init => developers = GameDataContractGuard.CopyStrings(value, nameof(value));
    }

    private IReadOnlyCollection<string> developers = [];

    /// <summary>
    /// Gets or initializes companies that published the game.
    /// </summary>
    public IReadOnlyCollection<string> Publishers
    {
        get => publishers;
        init => publishers = GameDataContractGuard.CopyStrings(value, nameof(value));
    }

    private IReadOnlyCollection<string> publishers = [];

    /// <summary>
    /// Gets or initializes genres or categories associated with the game.
    /// </summary>
    public IReadOnlyCollection<string> Genres
    {
        get => genres;
        init => genres = GameDataContractGuard.CopyStrings(value, nameof(value));
    }

    private IReadOnlyCollection<string> genres = [];

    /// <summary>
    /// Gets the release date of the game.
    /// </summary>
    public DateTimeOffset? ReleaseDate { get; init; }

    /// <summary>
    /// Gets the precision of <see cref="ReleaseDate"/>.
    /// </summary>
    public MetadataDatePrecision ReleaseDatePrecision
    {
        get => releaseDatePrecision;
        init
        {
            // Enum.IsDefined rejects values cast from integers that name no member, so
            // ValidateReleaseDate only ever sees a declared precision.
            if (!Enum.IsDefined(value))
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            releaseDatePrecision = value;
        }
    }

    /// <summary>
    /// Defaults to Day so that a bare ReleaseDate needs no precision and passes ValidateReleaseDate
    /// with any day of the month.
    /// </summary>
    private MetadataDatePrecision releaseDatePrecision = MetadataDatePrecision.Day;

    /// <summary>
    /// Runs only from the GameMetadataResult constructor, because init setters can run in any order
    /// and the date and its precision can only be checked together after both are set.
    /// </summary>
    internal void ValidateReleaseDate()
    {
        if (ReleaseDate is not { } value)
        {
            return;
        }

        // Unknown precision is rejected whenever a date is present. Year requires 1 January, and
        // any precision other than Day requires day 1. For example, 2001-03-01 passes at month
        // precision, but 2001-03-15 fails at month precision and 2001-03-01 fails at year
        // precision.
        if (ReleaseDatePrecision is MetadataDatePrecision.Unknown
            || (ReleaseDatePrecision is MetadataDatePrecision.Year
                && (value.Month != 1 || value.Day != 1))
            || (ReleaseDatePrecision is not MetadataDatePrecision.Day
                && value.Day != 1))
        {
            throw new ArgumentException("The release date is inconsistent with its precision.", nameof(ReleaseDate));
        }
    }

    /// <summary>
    /// Gets an age suitability rating stated exactly by the metadata provider. It is never abbreviated, normalized, or converted.
    /// </summary>
    public string? Rating { get; init; }

    /// <summary>
    /// Gets the series or franchise that the game belongs to.
    /// </summary>
    public string? Series { get; init; }

    /// <summary>
    /// Gets the gameplay or player mode configuration.
    /// </summary>
    public string? PlayMode { get; init; }

    /// <summary>
    /// Gets the maximum number of simultaneous players.
    /// </summary>
    public int? MaxPlayers
    {
        get => maxPlayers;
        init
        {
            // Zero is accepted and only negative counts throw; null leaves the player count
            // unknown.
            if (value < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            maxPlayers = value;
        }
    }

    private int? maxPlayers;

    /// <summary>
    /// Gets the edition or packaging type of the release.
    /// </summary>
    public string? ReleaseType { get; init; }

    /// <summary>
    /// Gets a URL to an external video source.
    /// </summary>
    public string? VideoUrl { get; init; }

    /// <summary>
    /// Gets a URL to a Wikipedia page about the game.
    /// </summary>
    public string? WikipediaUrl { get; init; }

    /// <summary>
    /// Gets a community-sourced rating value.
    /// </summary>
    public double? CommunityRating { get; init; }

    /// <summary>
    /// Gets the number of community ratings that contributed to the score.
    /// </summary>
    public int? CommunityRatingCount { get; init; }

    /// <summary>
    /// Gets or initializes controller support details. An empty collection means no completed lookup found any controller support.
    /// </summary>
    public IReadOnlyCollection<GameDataControllerSupport> ControllerSupport
    {
        get => controllerSupport;
        // The elements are copied by reference into a fresh read-only list, and a null element
        // throws. An empty list is a valid answer.
        init => controllerSupport = GameDataContractGuard.Copy(value, nameof(value));
    }

    private IReadOnlyCollection<GameDataControllerSupport> controllerSupport = [];

    /// <summary>
    /// Gets whether the game supports game pad or joystick control.
    /// </summary>
    public bool? SupportsGamepad { get; init; }

    /// <summary>
    /// Gets or initializes alternate titles and their associated regions.
    /// </summary>
    public IReadOnlyCollection<GameAlternateName> AlternateNames
    {
        get => alternateNames;
        init => alternateNames = GameDataContractGuard.Copy(value, nameof(value));
    }

    private IReadOnlyCollection<GameAlternateName> alternateNames = [];

    /// <summary>
    /// Gets or initializes provider-owned metadata keyed by a namespace unique to that provider.
    /// </summary>
    public IReadOnlyDictionary<string, string> AdditionalData
    {
        get => additionalData;
        // This copy replaces the shared empty default, so later changes to the caller's dictionary
        // are not seen here.
        init => additionalData = AdditionalDataSnapshot.Copy(value);
    }

    private IReadOnlyDictionary<string, string> additionalData =
        ReadOnlyDictionary<string, string>.Empty;

    /// <summary>
    /// Gets or initializes external IDs for the game as identified by providers.
    /// </summary>
    public IReadOnlyCollection<GameExternalId> ExternalIds
    {
        get => externalIds;
        init => externalIds = GameDataContractGuard.Copy(value, nameof(value));
    }

    private IReadOnlyCollection<GameExternalId> externalIds = [];
}
