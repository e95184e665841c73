using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Components.Achievements;

/// <summary>
/// Kind of an achievement.
/// </summary>
public enum AchievementKind
{
    /// <summary>
    /// Standard is zero, the default kind.
    /// </summary>
    Standard,
    Progression,
    WinCondition,
    Missable,
}

/// <summary>
/// Observed availability of source achievement data. Unknown proves neither access nor inaccessibility.
/// </summary>
public enum AchievementAvailability
{
    Unknown,
    Unavailable,
    Available,
}

/// <summary>
/// Describes a plugin-owned achievement source.
/// </summary>
public interface IAchievementSource : IPluginComponentMetadata
{
    AchievementSourceDescriptor Source { get; }
}

/// <summary>
/// Retrieves whether source achievement data is currently available.
/// </summary>
public interface IAchievementAvailabilityCapability
{
    /// <summary>
    /// Wrapped in AchievementResult, like the catalog and progress calls.
    /// </summary>
    Task<AchievementResult<AchievementAvailabilityObservation>> GetAvailabilityAsync(
        AchievementRequest request,
        CancellationToken cancellationToken);
}

/// <summary>
/// Retrieves source-stable achievement metadata.
/// </summary>
public interface IAchievementCatalogCapability
{
    Task<AchievementResult<AchievementCatalog>> GetCatalogsAsync(
        AchievementRequest request,
        CancellationToken cancellationToken);
}

/// <summary>
/// Retrieves one account's achievement progress.
/// </summary>
public interface IAchievementProgressCapability
{
    /// <summary>
    /// The contexts from GetProgressContextsAsync are fetched again when this is raised.
    /// </summary>
    event EventHandler? ContextsChanged;

    Task<AchievementContextResult> GetProgressContextsAsync(CancellationToken cancellationToken);

    Task<AchievementResult<AchievementProgress>> GetProgressAsync(
        AchievementProgressRequest request,
        CancellationToken cancellationToken);
}

/// <summary>
/// Retrieves progress for many contexts.
/// </summary>
public interface IAchievementLibraryProgressCapability
{
    /// <summary>
    /// Takes many contexts in one call and returns a plain list, not an AchievementResult.
    /// </summary>
    Task<IReadOnlyList<AchievementProgress>> GetLibraryProgressAsync(
        IReadOnlyCollection<AchievementProgressContext> contexts,
        CancellationToken cancellationToken);
}
