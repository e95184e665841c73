namespace Unbroken.ValtaLor.Plugins.Components.GameData;

/// <summary>
/// External identifier associated with a ValtaLor game.
/// </summary>
public sealed class GameExternalId
{
    /// <summary>
    /// Creates an external identifier.
    /// </summary>
    /// <param name="namespace">Metadata namespace.</param>
    /// <param name="value">Identifier value.</param>
    public GameExternalId(string @namespace, string value)
    {
        // Both parts must be non-blank, but unlike game IDs they have no length or
        // control-character limit.
        ArgumentException.ThrowIfNullOrWhiteSpace(@namespace);
        ArgumentException.ThrowIfNullOrWhiteSpace(value);

        Namespace = @namespace;
        Value = value;
    }

    /// <summary>
    /// Gets the metadata namespace.
    /// </summary>
    public string Namespace { get; }

    /// <summary>
    /// Gets the identifier value.
    /// </summary>
    public string Value { get; }
}
