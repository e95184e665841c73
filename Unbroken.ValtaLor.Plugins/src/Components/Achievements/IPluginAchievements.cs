/*
 * Defines achievement progress, per-achievement observations and diagnostics that a plugin reports
 * for a game. Constructors check IDs and copy collections through AchievementContractGuard. IDs
 * must be non-blank, at most 1024 characters, and free of control characters. Copied collections
 * reject null items and become read-only lists. Init-only totals, points and beaten or completed
 * flags sit next to the observations without any cross-check against them.
 */
using System.Collections.ObjectModel;
using Unbroken.ValtaLor.Plugins.Models.Diagnostics;
using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Components.Achievements;

public sealed class AchievementProgress
{
    public AchievementProgress(
        string gameId,
        AchievementProgressContext context,
        IReadOnlyCollection<AchievementProgressObservation> achievements,
        bool isSnapshotComplete = true
    )
    {
        AchievementContractGuard.Id(gameId, nameof(gameId));
        ArgumentNullException.ThrowIfNull(context);
        GameId = gameId;
        Context = context;
        // Throws on a null collection or any null element; the result is a new read-only list,
        // independent of the caller's collection.
        Achievements = AchievementContractGuard.Copy(achievements);
        IsSnapshotComplete = isSnapshotComplete;
    }

    public string GameId { get; }
    public AchievementProgressContext Context { get; }
    public IReadOnlyCollection<AchievementProgressObservation> Achievements { get; }
    public bool IsSnapshotComplete { get; }
    /// <summary>
    /// These totals are not compared with Achievements, so for example UnlockedAchievements may
    /// differ from the count of unlocked observations.
    /// </summary>
    public int? TotalAchievements { get; init; }
    public int? UnlockedAchievements { get; init; }
    public decimal? TotalPoints { get; init; }
    public decimal? EarnedPoints { get; init; }
    public bool? IsBeaten { get; init; }
    public bool? IsCompleted { get; init; }
    public DateTimeOffset? BeatenAt { get; init; }
    public DateTimeOffset? CompletedAt { get; init; }
}

public sealed class AchievementProgressObservation
{
    private DateTimeOffset? unlockedAt;

    public AchievementProgressObservation(string achievementId, bool isUnlocked)
    {
        AchievementContractGuard.Id(achievementId, nameof(achievementId));
        AchievementId = achievementId;
        IsUnlocked = isUnlocked;
    }

    public string AchievementId { get; }
    public bool IsUnlocked { get; }

    public DateTimeOffset? UnlockedAt
    {
        get => unlockedAt;
        init
        {
            // IsUnlocked is set in the constructor before init setters run, so this sees the real
            // value: new(id, false) { UnlockedAt = now } throws, while an unlocked achievement may
            // leave the time null.
            if (!IsUnlocked && value is not null)
            {
                throw new ArgumentException(
                    "A locked achievement cannot have an unlock timestamp.",
                    nameof(value)
                );
            }

            unlockedAt = value;
        }
    }
}

public sealed class AchievementHelp
{
    public AchievementHelp(PluginText instructions)
    {
        ArgumentNullException.ThrowIfNull(instructions);
        Instructions = instructions;
    }

    public PluginText Instructions { get; }
    public Uri? WebUri { get; init; }
    public PluginText? WebLabel { get; init; }
    public bool CanConfigure { get; init; }
}

public sealed class AchievementDiagnostic
{
    public AchievementDiagnostic(
        string code,
        DiagnosticSeverity severity,
        PluginText message,
        string? gameId = null
    )
    {
        AchievementContractGuard.Id(code, nameof(code));
        ArgumentNullException.ThrowIfNull(message);
        // Enum.IsDefined rejects severity values cast from integers that match no declared member.
        if (!Enum.IsDefined(severity))
            throw new ArgumentOutOfRangeException(nameof(severity));
        // gameId is optional, but once given it obeys the same ID rules as code.
        if (gameId is not null)
            AchievementContractGuard.Id(gameId, nameof(gameId));
        Code = code;
        Severity = severity;
        Message = message;
        GameId = gameId;
    }

    public string Code { get; }
    public DiagnosticSeverity Severity { get; }
    public PluginText Message { get; }
    public string? GameId { get; }
    public AchievementHelp? Help { get; init; }
}

internal static class AchievementContractGuard
{
    internal static void Id(string value, string parameterName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        // For example, a 1025-character ID, or one containing a tab or newline, throws.
        if (value.Length > 1024 || value.Any(char.IsControl))
        {
            throw new ArgumentException(
                "IDs must be bounded and contain no control characters.",
                parameterName
            );
        }
    }

    internal static IReadOnlyCollection<T> Copy<T>(IReadOnlyCollection<T> values)
    {
        ArgumentNullException.ThrowIfNull(values);
        // Copies into a new list before wrapping it, so the caller can't change the returned
        // collection through the original.
        var list = new List<T>(values.Count);
        foreach (var value in values)
        {
            ArgumentNullException.ThrowIfNull(value);
            list.Add(value);
        }

        return new ReadOnlyCollection<T>(list);
    }
}
