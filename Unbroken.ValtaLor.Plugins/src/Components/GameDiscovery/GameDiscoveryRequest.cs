/*
 * Request and result shapes for installed-game and folder discovery, plus the internal guard they
 * share. The result constructors pass their collections through GameDiscoveryGuard.CopyCollection,
 * which takes a read-only snapshot and rejects null entries; omitted diagnostics become an empty
 * collection. Optional strings set through init accessors go through
 * ThrowIfNullOrWhiteSpaceWhenNotNull, so each is either null or holds visible text.
 * GameDiscoveryRequest carries no data.
 */
namespace Unbroken.ValtaLor.Plugins.Components.GameDiscovery;

/// <summary>Requests installed games discovered by a platform launcher.</summary>
public sealed class GameDiscoveryRequest
{
}

/// <summary>Returns discovered games and update status.</summary>
public sealed class GameDiscoveryResult
{
    public GameDiscoveryResult(
        IReadOnlyCollection<DiscoveredGame> games,
        bool isComplete = true,
        IReadOnlyCollection<Models.Diagnostics.Diagnostic>? diagnostics = null)
    {
        // Games must be non-null, but an empty collection is allowed; a null entry throws
        // ArgumentNullException naming games.
        Games = GameDiscoveryGuard.CopyCollection(games, nameof(games));
        IsComplete = isComplete;
        Diagnostics = GameDiscoveryGuard.CopyCollection(
            diagnostics ?? [],
            nameof(diagnostics));
    }

    public IReadOnlyCollection<Models.Diagnostics.Diagnostic> Diagnostics { get; }

    public IReadOnlyCollection<DiscoveredGame> Games { get; }

    public bool IsComplete { get; }
}

/// <summary>Requests recursive or single-level discovery in an installation folder.</summary>
public sealed class GameFolderDiscoveryRequest
{
    public GameFolderDiscoveryRequest(string rootDirectory, bool recursive = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        RootDirectory = rootDirectory;
        Recursive = recursive;
    }

    public bool Recursive { get; }

    public string RootDirectory { get; }
}

/// <summary>Returns discovered installation folders.</summary>
public sealed class GameFolderDiscoveryResult
{
    public GameFolderDiscoveryResult(
        IReadOnlyCollection<GameFolderMatch> matches,
        bool isComplete = true,
        IReadOnlyCollection<Models.Diagnostics.Diagnostic>? diagnostics = null)
    {
        Matches = GameDiscoveryGuard.CopyCollection(matches, nameof(matches));
        IsComplete = isComplete;
        Diagnostics = GameDiscoveryGuard.CopyCollection(
            diagnostics ?? [],
            nameof(diagnostics));
    }

    public IReadOnlyCollection<Models.Diagnostics.Diagnostic> Diagnostics { get; }

    public bool IsComplete { get; }

    public IReadOnlyCollection<GameFolderMatch> Matches { get; }
}

/// <summary>Represents an installation folder tied to a game.</summary>
public sealed class GameFolderMatch
{
    /// <summary>
    /// Backing field, so the init accessor can reject blank titles while still allowing null.
    /// </summary>
    private string? title;

    public GameFolderMatch(string gameId, string installDirectory)
    {
        // gameId and installDirectory only need non-whitespace text; no format or path check is
        // done.
        ArgumentException.ThrowIfNullOrWhiteSpace(gameId);
        ArgumentException.ThrowIfNullOrWhiteSpace(installDirectory);
        GameId = gameId;
        InstallDirectory = installDirectory;
    }

    public string GameId { get; }

    public string InstallDirectory { get; }

    public Models.Items.ProviderItemData? ProviderData { get; init; }

    /// <summary>Provides import-only data for a game without requiring provider launch-time work.</summary>
    public GameImportDetails? ImportDetails { get; init; }

    public string? Title
    {
        get => title;
        init
        {
            GameDiscoveryGuard.ThrowIfNullOrWhiteSpaceWhenNotNull(value, nameof(value));
            title = value;
        }
    }
}

/// <summary>Represents a game present on the local machine.</summary>
public sealed class DiscoveredGame
{
    /// <summary>
    /// Stays at the enum's default value when InstallationState is not set in the initializer,
    /// because the range check runs only inside init.
    /// </summary>
    private Models.Items.InstallationStatus installationState;
    private string? installDirectory;

    public DiscoveredGame(string id, string title)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);

        Id = id;
        Title = title;
    }

    /// <summary>Gets the provider-specific game identifier.</summary>
    public string Id { get; }

    /// <summary>Gets the display title.</summary>
    public string Title { get; }

    public Models.Items.InstallationStatus InstallationState
    {
        get => installationState;
        init
        {
            // Enum.IsDefined rejects casts of numbers that name no member; for example,
            // (InstallationStatus)999 throws.
            if (!Enum.IsDefined(value))
                throw new ArgumentOutOfRangeException(nameof(value));
            installationState = value;
        }
    }

    public string? InstallDirectory
    {
        get => installDirectory;
        init
        {
            // Null is kept as null, but an empty or whitespace string throws instead of being
            // stored.
            GameDiscoveryGuard.ThrowIfNullOrWhiteSpaceWhenNotNull(value, nameof(value));
            installDirectory = value;
        }
    }

    public Models.Items.ProviderItemData? ProviderData { get; init; }
}

/// <summary>
/// Validation helpers shared by the discovery and import contracts in this namespace.
/// </summary>
internal static class GameDiscoveryGuard
{
    public static IReadOnlyCollection<T> CopyCollection<T>(
        IReadOnlyCollection<T> values,
        string parameterName)
    {
        // A null collection throws with the caller's parameter name instead of values.
        ArgumentNullException.ThrowIfNull(values, parameterName);
        // Copying into a new list sized to Count detaches the result from the caller's collection,
        // so later changes there do not show through.
        var copied = new List<T>(values.Count);
        foreach (T value in values)
        {
            // A null element throws with the same parameter name; for example, [game, null] passed
            // as games fails on the second entry and no partial list is returned.
            ArgumentNullException.ThrowIfNull(value, parameterName);
            copied.Add(value);
        }

        // AsReadOnly wraps the list, so a holder of the IReadOnlyCollection cannot cast it back to
        // List and change it.
        return copied.AsReadOnly();
    }

    public static void ThrowIfNullOrWhiteSpaceWhenNotNull(string? value, string parameterName)
    {
        // Null passes untouched, while "" or "   " throws ArgumentException.
        if (value is not null)
            ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
    }
}
