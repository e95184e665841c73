/*
 * Describes an achievement source's capability flags and a point-in-time snapshot of one game's
 * achievement state for that source. The source, the game ID and the status must be set when the
 * snapshot is created.
 */
using System;
using System.Collections.Generic;
using Unbroken.ValtaLor.Plugins.Components.Achievements;

namespace Unbroken.ValtaLor.Plugins.Services.Achievements;

public sealed class AchievementSourceInfo : PluginSourceInfo
{
    public bool SupportsAvailabilityChecks { get; init; }

    public bool SupportsCatalogs { get; init; }

    public bool SupportsProgress { get; init; }

    public bool SupportsLibraryProgress { get; init; }
}

public sealed class AchievementGameSnapshot
{
    public required AchievementSourceInfo Source { get; init; }

    public required string GameId { get; init; }

    public required PluginServiceStatus Status { get; init; }

    public string Message { get; init; }

    public AchievementAvailability Availability { get; init; }

    public AchievementCatalog Catalog { get; init; }

    /// <summary>
    /// Both lists default to empty arrays rather than null, unless an initializer sets them
    /// explicitly.
    /// </summary>
    public IReadOnlyList<AchievementProgressContext> Contexts { get; init; } =
        Array.Empty<AchievementProgressContext>();

    public IReadOnlyList<AchievementProgress> Progress { get; init; } =
        Array.Empty<AchievementProgress>();

    /// <summary>
    /// This timestamp is nullable, so a snapshot can leave it unset.
    /// </summary>
    public DateTimeOffset? ObservedAt { get; init; }
}
