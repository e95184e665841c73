using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Components.Achievements;

/// <summary>
/// Describes an opt-in source of achievement availability, progress, and definitions.
/// </summary>
public sealed class AchievementSourceDescriptor
{
    /// <summary>
    /// Initializes a new instance of the <see cref="AchievementSourceDescriptor"/> class.
    /// </summary>
    /// <param name="sourceId">The stable source ID. Later declarations with the same ID supersede earlier declarations.</param>
    /// <param name="displayName">The source display name.</param>
    public AchievementSourceDescriptor(string sourceId, PluginText displayName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        ArgumentNullException.ThrowIfNull(displayName);
        // Same ID rules as the activity source: at most 128 chars, lowercase ASCII letter or digit
        // first, then only those plus '.', '_' and '-'.
        if (sourceId.Length > 128 || !IsAlphaNumeric(sourceId[0]) || sourceId.Any(c => !IsAlphaNumeric(c) && c is not ('.' or '_' or '-')))
        {
            throw new ArgumentException("Invalid achievement source ID.", nameof(sourceId));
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
    /// Lowercase ASCII only, so "Xbox" fails the first-character check.
    /// </summary>
    private static bool IsAlphaNumeric(char value) => value is >= 'a' and <= 'z' or >= '0' and <= '9';
}
