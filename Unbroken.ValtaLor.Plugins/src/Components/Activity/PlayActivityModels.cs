using Unbroken.ValtaLor.Plugins.Models.Diagnostics;
using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Components.Activity;

/// <summary>
/// Identifies a short-lived reconciliation generation.
/// </summary>
public sealed record PlayActivityContext
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PlayActivityContext"/> record.
    /// </summary>
    /// <param name="contextId">A ValtaLor-owned context ID.</param>
    /// <param name="connectionId">An optional plugin-owned connection and account-scope ID.</param>
    public PlayActivityContext(string contextId, string? connectionId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(contextId);
        // Null is allowed for connectionId, but a supplied empty or whitespace ID throws.
        if (connectionId is not null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        }

        ContextId = contextId;
        ConnectionId = connectionId;
    }

    /// <summary>
    /// Gets the ValtaLor-owned context ID.
    /// </summary>
    public string ContextId { get; }

    /// <summary>
    /// Gets the optional plugin-owned connection and account-scope ID.
    /// </summary>
    public string? ConnectionId { get; }
}

/// <summary>
/// The non-throwing result of <see cref="IPlayActivitySource.GetActivityContextAsync"/>.
/// </summary>
public sealed class PlayActivityContextResult(PlayActivityContext context, bool isComplete = true, IReadOnlyCollection<PlayActivityDiagnostic>? diagnostics = null)
{
    /// <summary>
    /// Gets the created or cancelled play activity context.
    /// </summary>
    public PlayActivityContext Context { get; } = context;

    /// <summary>
    /// Gets whether the context was created completely without attaching partial state.
    /// </summary>
    public bool IsComplete { get; } = isComplete;

    /// <summary>
    /// Gets the context creation diagnostics.
    /// </summary>
    public IReadOnlyCollection<PlayActivityDiagnostic> Diagnostics { get; } = GameActivityGuard.Copy(diagnostics ?? [], nameof(diagnostics));
}

/// <summary>
/// A request for cumulative play activity.
/// </summary>
public sealed class PlayActivityRequest
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PlayActivityRequest"/> class.
    /// </summary>
    /// <param name="itemIds">The namespaced game IDs to query, preserving duplicates.</param>
    /// <param name="context">The context required for the request.</param>
    public PlayActivityRequest(IReadOnlyCollection<string> itemIds, PlayActivityContext context)
    {
        // The context is checked before the IDs are copied, so a null context throws first even
        // when itemIds is also bad.
        ArgumentNullException.ThrowIfNull(context);
        ItemIds = GameActivityGuard.Copy(itemIds, nameof(itemIds));
        // Checks the copied array, not the caller's collection, so later changes by the caller
        // cannot bring in blank IDs. Duplicates and order are kept on purpose.
        foreach (string id in ItemIds)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(id);
        }

        Context = context;
    }

    /// <summary>
    /// Gets the game IDs in the caller's requested order and with its preserved duplicates.
    /// </summary>
    public IReadOnlyCollection<string> ItemIds { get; }

    /// <summary>
    /// Gets the context required for the request.
    /// </summary>
    public PlayActivityContext Context { get; }
}

/// <summary>
/// A batch of supplied activity and diagnostics.
/// </summary>
public sealed class PlayActivityResult(IReadOnlyCollection<PlayActivityObservation> activities, bool isComplete = true, IReadOnlyCollection<PlayActivityDiagnostic>? diagnostics = null)
{
    /// <summary>
    /// Gets the source's positive cumulative observations.
    /// </summary>
    public IReadOnlyCollection<PlayActivityObservation> Activities { get; } = GameActivityGuard.Copy(activities, nameof(activities));

    /// <summary>
    /// Gets whether the batch completed. Exception-safe partial data is still returned.
    /// </summary>
    public bool IsComplete { get; } = isComplete;

    /// <summary>
    /// Gets the batch diagnostics.
    /// </summary>
    public IReadOnlyCollection<PlayActivityDiagnostic> Diagnostics { get; } = GameActivityGuard.Copy(diagnostics ?? [], nameof(diagnostics));
}

/// <summary>
/// One source's supplied activity without platform aggregation.
/// </summary>
public sealed class PlayActivityObservation
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PlayActivityObservation"/> class.
    /// </summary>
    /// <param name="itemId">The supplied namespaced game ID.</param>
    public PlayActivityObservation(string itemId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(itemId);
        ItemId = itemId;
    }

    /// <summary>
    /// Gets the supplied namespaced game ID.
    /// </summary>
    public string ItemId { get; }

    /// <summary>
    /// Gets the optional last-played timestamp.
    /// </summary>
    public DateTimeOffset? LastPlayed { get; init; }

    /// <summary>
    /// Gets the optional supplied play time. Use exactly zero only to supply a LastPlayed-only observation.
    /// </summary>
    public TimeSpan? PlayTime { get => playTime; init => playTime = value is null or { Ticks: >= 0L } ? value : throw new ArgumentOutOfRangeException(nameof(value)); }

    /// <summary>
    /// Null means play time is unknown. Zero is allowed, and negative durations are rejected by the
    /// init accessor.
    /// </summary>
    private TimeSpan? playTime;
}

/// <summary>
/// A plugin-originated contract violation or data warning.
/// </summary>
public sealed class PlayActivityDiagnostic
{
    /// <summary>
    /// Initializes a new instance of the <see cref="PlayActivityDiagnostic"/> class.
    /// </summary>
    /// <param name="code">The diagnostic code.</param>
    /// <param name="severity">The diagnostic severity.</param>
    /// <param name="message">The diagnostic message.</param>
    /// <param name="itemId">The related game ID, if any.</param>
    public PlayActivityDiagnostic(string code, DiagnosticSeverity severity, PluginText message, string? itemId = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentNullException.ThrowIfNull(message);
        // Rejects casts of undefined numbers to DiagnosticSeverity, such as
        // (DiagnosticSeverity)99.
        if (!Enum.IsDefined(severity))
        {
            throw new ArgumentOutOfRangeException(nameof(severity));
        }

        Code = code;
        Severity = severity;
        Message = message;
        // itemId is stored without validation, so it may be null, empty or whitespace.
        ItemId = itemId;
    }

    public string Code { get; }

    public DiagnosticSeverity Severity { get; }

    public PluginText Message { get; }

    public string? ItemId { get; }
}

/// <summary>
/// Shared guard for the activity contracts: snapshot a collection and reject null entries.
/// </summary>
internal static class GameActivityGuard
{
    internal static IReadOnlyCollection<T> Copy<T>(IReadOnlyCollection<T> items, string name)
    {
        ArgumentNullException.ThrowIfNull(items, name);
        // The collection is enumerated once into a private array so the result stays fixed even if
        // the source changes.
        T[] result = [.. items];
        // A single null entry rejects the whole collection. The array is returned wrapped
        // read-only so consumers cannot cast it back and change it.
        return result.Any(item => item is null)
            ? throw new ArgumentException("Null entries are not allowed.", name)
            : Array.AsReadOnly(result);
    }
}
