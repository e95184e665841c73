using System;
using System.Collections.Generic;
using System.Linq;
using Unbroken.ValtaLor.Plugins.Components.Achievements;
using Unbroken.ValtaLor.Plugins.Components.GameData;

namespace Unbroken.ValtaLor.Plugins.Capabilities.Activity;

/// <summary>
/// Requests recent games for one plugin-owned player account.
/// </summary>
public sealed class PlayerActivityRequest
{
    /// <summary>
    /// Results already loaded before this page. The first page uses zero.
    /// </summary>
    public int Offset { get; init; }

    /// <summary>
    /// Maximum games requested for this page.
    /// </summary>
    public int PageSize { get; init; } = 10;

    /// <summary>
    /// Maximum recent achievement observations requested for one game.
    /// A game may contain fewer observations.
    /// </summary>
    public int RecentAchievementsPerGame { get; init; } = 10;
}

/// <summary>
/// Gameplay activity and achievement evidence for one account.
/// </summary>
public sealed class PlayerActivityGame
{
    /// <summary>
    /// Backing fields let the init accessors check or copy their input.
    /// </summary>
    private IReadOnlyList<AchievementProgress>? recentAchievementProgress;
    private string? platformId;

    /// <summary>
    /// Source-owned game identifier used by the gameplay source endpoints.
    /// </summary>
    public required string GameId { get; init; }

    /// <summary>
    /// Human-readable game title returned by the source.
    /// </summary>
    public required string Title { get; init; }

    /// <summary>
    /// System or platform name shown beside the game title.
    /// </summary>
    public string? Platform { get; init; }

    /// <summary>
    /// Stable platform identifier matching ValtaLor C# <c>Platform.Id</c>.
    /// </summary>
    public string? PlatformId
    {
        get => platformId;
        init
        {
            // Null means no platform and skips the check. Any other value goes through
            // GameDataContractGuard.Id with the argument 1024 before it is stored.
            if (value is not null)
            {
                GameDataContractGuard.Id(value, nameof(value), 1024);
            }

            platformId = value;
        }
    }

    /// <summary>
    /// Human-readable source page.
    /// </summary>
    public Uri? WebUri { get; init; }

    /// <summary>
    /// Game box art.
    /// </summary>
    public Uri? ImageUri { get; init; }

    /// <summary>
    /// Most recent play time when the source reports one.
    /// </summary>
    public DateTimeOffset? LastPlayedAt { get; init; }

    /// <summary>
    /// Source-provided activity text shown beside the artwork.
    /// It must be appropriate for end-user display.
    /// </summary>
    public string? ActivityText { get; init; }

    /// <summary>
    /// Source-defined achievement metadata used to interpret ordered
    /// achievement identifiers.
    /// </summary>
    public AchievementCatalog? RecentAchievementCatalog { get; init; }

    /// <summary>
    /// Achievement evidence from recent play or observation, missing optional data is null.
    /// </summary>
    public IReadOnlyList<AchievementProgress>? RecentAchievementProgress
    {
        get => recentAchievementProgress;
        // The input is copied into a new array and wrapped read-only, so later changes to the
        // caller's list do not show here. Null stays null and an empty list stays empty.
        init => recentAchievementProgress =
            value is null ? null : Array.AsReadOnly(value.ToArray());
    }
}
