using System.Collections.ObjectModel;
using Unbroken.ValtaLor.Plugins.Models;

namespace Unbroken.ValtaLor.Plugins.Components.Achievements;

/// <summary>
/// Identifies a game whose achievements should be handled. Optional plugin-owned data can make the
/// source-scoped key unambiguous when that game is ambiguous.
/// </summary>
public sealed record AchievementGameContext
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AchievementGameContext"/> record.
    /// </summary>
    /// <param name="gameId">A namespaced ValtaLor game ID.</param>
    public AchievementGameContext(string gameId)
    {
        AchievementContractGuard.Id(gameId, nameof(gameId));
        GameId = gameId;
    }

    public string GameId { get; }
}

/// <summary>
/// Identifies a source-specific account and progress mode.
/// </summary>
public sealed record AchievementProgressContext
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AchievementProgressContext"/> record.
    /// </summary>
    /// <param name="accountId">A plugin-owned connected account scoped to the ValtaLor user's configuration.</param>
    /// <param name="modeId">A stable normalized mode ID unique within the account.</param>
    /// <param name="connectionId">An optional plugin-owned current connection and account-scope ID.</param>
    public AchievementProgressContext(string accountId, string modeId = "default", string? connectionId = null)
    {
        AchievementContractGuard.Id(accountId, nameof(accountId));
        AchievementContractGuard.Id(modeId, nameof(modeId));
        // A null connectionId is allowed, but a supplied one must pass the same ID validation as
        // the account and mode.
        if (connectionId is not null)
        {
            AchievementContractGuard.Id(connectionId, nameof(connectionId));
        }

        AccountId = accountId;
        ModeId = modeId;
        ConnectionId = connectionId;
    }

    public string AccountId { get; }
    public string ModeId { get; }
    public string? ConnectionId { get; }
}

/// <summary>
/// The non-throwing result of a game achievement context resolution.
/// </summary>
public sealed class AchievementContextResult
{
    public AchievementContextResult(IReadOnlyCollection<AchievementProgressContext> contexts, bool isComplete = true, IReadOnlyCollection<AchievementDiagnostic>? diagnostics = null)
    {
        this.Contexts = AchievementContractGuard.Copy(contexts);
        // Everything has to belong to one account: Skip(1).Any() is true once a second distinct
        // AccountId appears. Modes must also be unique; for example modes "default", "hard",
        // "default" give 2 distinct against 3 contexts and throw. An empty collection passes.
        if (this.Contexts.Select(c => c.AccountId).Distinct(StringComparer.Ordinal).Skip(1).Any()
            || this.Contexts.Select(c => c.ModeId).Distinct(StringComparer.Ordinal).Count() != this.Contexts.Count)
        {
            throw new ArgumentException("Contexts must describe one account with distinct modes.", nameof(contexts));
        }
        this.IsComplete = isComplete;
        // A null diagnostics argument becomes an empty collection, so Diagnostics is never null.
        this.Diagnostics = AchievementContractGuard.Copy(diagnostics ?? []);
    }

    public IReadOnlyCollection<AchievementProgressContext> Contexts { get; }
    public bool IsComplete { get; }
    public IReadOnlyCollection<AchievementDiagnostic> Diagnostics { get; }
}

/// <summary>
/// A request from a results-atomic lease for availability for all handled games.
/// </summary>
public sealed class AchievementRequest(IReadOnlyCollection<AchievementGameContext> games)
{
    public IReadOnlyCollection<AchievementGameContext> Games { get; } = AchievementContractGuard.Copy(games);
}

/// <summary>
/// A request from a results-atomic lease for one account and mode within a complete handled batch.
/// </summary>
public sealed class AchievementProgressRequest(IReadOnlyCollection<AchievementGameContext> games, AchievementProgressContext context)
{
    public IReadOnlyCollection<AchievementGameContext> Games { get; } = AchievementContractGuard.Copy(games);
    /// <summary>
    /// The games collection is copied before the context check, so a bad games argument is reported
    /// ahead of a null context.
    /// </summary>
    public AchievementProgressContext Context { get; } = context ?? throw new ArgumentNullException(nameof(context));
}

/// <summary>
/// A batch of plugin-supplied achievement data.
/// </summary>
/// <typeparam name="T">The supplied data type.</typeparam>
public sealed class AchievementResult<T>(IReadOnlyCollection<T> items, IReadOnlyCollection<AchievementDiagnostic>? diagnostics = null) where T : class
{
    /// <summary>
    /// The class constraint on T lets the guard copy reject null entries in the items.
    /// </summary>
    public IReadOnlyCollection<T> Items { get; } = AchievementContractGuard.Copy(items);
    public IReadOnlyCollection<AchievementDiagnostic> Diagnostics { get; } = AchievementContractGuard.Copy(diagnostics ?? []);
}

/// <summary>
/// One game's positive achievement availability. Games without achievements should be omitted.
/// </summary>
public sealed record AchievementAvailabilityObservation
{
    public AchievementAvailabilityObservation(string gameId, AchievementAvailability availability)
    {
        AchievementContractGuard.Id(gameId, nameof(gameId));
        // Rejects numeric values that are not defined members of AchievementAvailability.
        if (!Enum.IsDefined(availability))
        {
            throw new ArgumentOutOfRangeException(nameof(availability));
        }

        GameId = gameId;
        Availability = availability;
    }

    public string GameId { get; }
    public AchievementAvailability Availability { get; }
}

/// <summary>
/// One game's authoritative and complete account/mode achievement definition snapshot.
/// </summary>
public sealed class AchievementCatalog
{
    public AchievementCatalog(string gameId, IReadOnlyCollection<AchievementDefinition> achievements, bool isComplete = true)
    {
        AchievementContractGuard.Id(gameId, nameof(gameId));
        this.GameId = gameId;
        // An empty list of achievements is accepted; IsComplete tells the caller whether the
        // snapshot is whole.
        this.Achievements = AchievementContractGuard.Copy(achievements);
        this.IsComplete = isComplete;
    }

    public string GameId { get; }
    public IReadOnlyCollection<AchievementDefinition> Achievements { get; }
    public bool IsComplete { get; }
    public Uri? WebUri { get; init; }
}

/// <summary>
/// A plugin-owned achievement definition.
/// </summary>
public sealed class AchievementDefinition
{
    public AchievementDefinition(string achievementId, string name)
    {
        AchievementContractGuard.Id(achievementId, nameof(achievementId));
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        this.AchievementId = achievementId;
        this.Name = name;
    }

    public string AchievementId { get; }
    public string Name { get; }
    public string? Description { get; init; }
    public bool IsHidden { get; init; }
    public string? LockedIconUrl { get; init; }
    public string? UnlockedIconUrl { get; init; }
    public int? Points { get; init; }
    public int DisplayOrder { get; init; }
    public AchievementKind Kind { get; init; }
    public Uri? WebUri { get; init; }
    public double? RarityPercent
    {
        get;
        // Values must lie in 0 to 100 inclusive, and NaN is rejected. Null is allowed and means no
        // rarity, since NaN is tested through value ?? 0.
        init => field = value is < 0d or > 100d || double.IsNaN(value ?? 0d) ? throw new ArgumentOutOfRangeException(nameof(value)) : value;
    }
    public IReadOnlyDictionary<string, string> AdditionalData
    {
        get;
        // The assigned dictionary is snapshotted, so later changes by the caller are not visible.
        // It defaults to an empty read-only dictionary, never null, when not set.
        init => field = AdditionalDataSnapshot.Copy(value);
    } = ReadOnlyDictionary<string, string>.Empty;
}
