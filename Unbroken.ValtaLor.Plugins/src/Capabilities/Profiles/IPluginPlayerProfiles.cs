/*
 * Describes a player profile and its statistics as init-only data. AccountId and DisplayName must
 * be set in every initializer. Statistics and AdditionalData are copied when assigned, and they
 * fall back to empty values when left out.
 */
using System.Collections.ObjectModel;
using Unbroken.ValtaLor.Plugins.Models;
using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Capabilities.Profiles;

public sealed class PlayerProfile
{
    public required string AccountId { get; init; }
    public required string DisplayName { get; init; }
    public Uri? WebUri { get; init; }
    public Uri? AvatarUri { get; init; }
    public string? Description { get; init; }
    public DateTimeOffset? JoinedAt { get; init; }

    public IReadOnlyList<PlayerProfileStatistic> Statistics
    {
        get => statistics;
        init
        {
            ArgumentNullException.ThrowIfNull(value);
            // Null throws; otherwise the items are copied into a new array, so changes to the
            // source sequence afterwards don't show here.
            statistics = Array.AsReadOnly(value.ToArray());
        }
    }

    public IReadOnlyDictionary<string, string> AdditionalData
    {
        get => additionalData;
        // Goes through AdditionalDataSnapshot.Copy rather than keeping the caller's dictionary.
        init => additionalData = AdditionalDataSnapshot.Copy(value);
    }

    /// <summary>
    /// Field initializers run before object initializers, so an omitted AdditionalData or
    /// Statistics reads as empty rather than null.
    /// </summary>
    private IReadOnlyDictionary<string, string> additionalData = ReadOnlyDictionary<
        string,
        string
    >.Empty;

    private IReadOnlyList<PlayerProfileStatistic> statistics = [];
}

public sealed class PlayerProfileStatistic
{
    public required string Id { get; init; }
    public required PluginText Label { get; init; }
    public string? ModeId { get; init; }
    public decimal? Value { get; init; }
    public string? TextValue { get; init; }
}
