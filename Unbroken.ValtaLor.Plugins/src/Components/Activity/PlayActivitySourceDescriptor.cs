using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Components.Activity;

/// <summary>
/// Describes an opt-in source of game activity.
/// </summary>
public sealed class PlayActivitySourceDescriptor
{
    /// <summary>
    /// Default of 100 IDs per query; the init accessor only accepts values of 1 or more.
    /// </summary>
    private int maximumBatchSize = 100;

    /// <summary>
    /// Initializes a new instance of the <see cref="PlayActivitySourceDescriptor"/> class.
    /// </summary>
    /// <param name="sourceId">The stable source ID. Later declarations with the same ID supersede earlier declarations.</param>
    /// <param name="displayName">The source display name.</param>
    public PlayActivitySourceDescriptor(string sourceId, PluginText displayName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        ArgumentNullException.ThrowIfNull(displayName);
        // IDs are at most 128 characters, start with a lowercase ASCII letter or digit, and
        // contain only those plus '.', '_' and '-'. For example "steam.play-1" passes, while
        // "Steam" or "_x" throw.
        if (sourceId.Length > 128 || !IsAlphaNumeric(sourceId[0]) || sourceId.Any(c => !IsAlphaNumeric(c) && c is not ('.' or '_' or '-')))
        {
            throw new ArgumentException("Invalid activity source ID.", nameof(sourceId));
        }

        SourceId = sourceId;
        DisplayName = displayName;
    }

    /// <summary>
    /// Gets the stable source ID.
    /// </summary>
    public string SourceId { get; }

    /// <summary>
    /// Gets the source display name.
    /// </summary>
    public PluginText DisplayName { get; }

    /// <summary>
    /// Gets the optional icon resource ID or URI exposed by the plugin host.
    /// </summary>
    public string? IconResourceId { get; init; }

    /// <summary>
    /// Gets the game ID namespace used by the source.
    /// </summary>
    public string? GameIdNamespace { get; init; }

    /// <summary>
    /// Gets or initializes the maximum number of IDs the plugin handles per query.
    /// </summary>
    public int MaximumBatchSize { get => this.maximumBatchSize; init => this.maximumBatchSize = value > 0 ? value : throw new ArgumentOutOfRangeException(nameof(value)); }

    /// <summary>
    /// Only lowercase ASCII counts here, so uppercase letters and non-ASCII letters are rejected.
    /// </summary>
    private static bool IsAlphaNumeric(char value) => value is >= 'a' and <= 'z' or >= '0' and <= '9';
}
