namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// Describes an emulator release.
/// </summary>
public sealed class EmulatorRelease
{
    /// <summary>The identifier of the default release channel.</summary>
    public const string DefaultChannelId = "default";

    /// <summary>
    /// The descriptive text.
    /// </summary>
    public string? Description { get; }

    /// <summary>
    /// The file version, the value persisted in ValtaLor.
    /// </summary>
    public string Identifier { get; }

    /// <summary>
    /// The friendly label.
    /// </summary>
    public string Label { get; }

    /// <summary>
    /// The identifier of this emulator release's channel.
    /// Different channels are different things, e.g., a stable channel and a development channel.
    /// The exact nature of a channel is type-specific rather than mandated by this API.
    /// </summary>
    public string ChannelId { get; }

    /// <summary>
    /// Initializes an emulator release.
    /// </summary>
    /// <param name="identifier">The file version.</param>
    /// <param name="label">The friendly label.</param>
    /// <param name="description">The descriptive text.</param>
    public EmulatorRelease(string identifier, string label, string? description = default)
        : this(identifier, label, description, DefaultChannelId)
    {
    }

    /// <summary>
    /// Initializes an emulator release.
    /// </summary>
    /// <param name="identifier">The file version.</param>
    /// <param name="label">The friendly label.</param>
    /// <param name="description">The descriptive text.</param>
    /// <param name="channelId">The identifier of this emulator release's channel.</param>
    public EmulatorRelease(string identifier, string label, string? description, string channelId)
    {
        // The identifier and label reject only null, so empty strings are accepted for both.
        Identifier = identifier ?? throw new ArgumentNullException(nameof(identifier));
        Label = label ?? throw new ArgumentNullException(nameof(label));
        Description = description;
        // The channel must be non-blank. The three-argument constructor passes DefaultChannelId,
        // so a release always has a channel.
        ChannelId = string.IsNullOrWhiteSpace(channelId)
            ? throw new ArgumentException("A release channel identifier is required.", nameof(channelId))
            : channelId;
    }

    /// <summary>
    /// Returns this <see cref="EmulatorRelease"/>'s <see cref="Label"/>
    /// as its string representation.
    /// </summary>
    /// <returns>The <see cref="Label"/>.</returns>
    public override string ToString()
        => Label;
}
