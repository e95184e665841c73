namespace Unbroken.ValtaLor.Plugins.Components.GameData;

/// <summary>
/// Data required for a requested refresh.
/// </summary>
/// <param name="descriptiveMetadata">Whether descriptive metadata is requested.</param>
/// <param name="mediaTypes">Requested media type IDs, or null for every supported media type.</param>
public sealed class GameDataPreparationRequest(
    bool descriptiveMetadata,
    IReadOnlyCollection<string>? mediaTypes)
{
    /// <summary>
    /// Whether descriptive metadata is requested.
    /// </summary>
    public bool DescriptiveMetadata { get; } = descriptiveMetadata;

    /// <summary>
    /// Requested media type IDs, or null for every supported media type.
    /// </summary>
    public IReadOnlyCollection<string>? MediaTypes { get; } =
        mediaTypes is null ? null : GameDataContractGuard.CopyStrings(mediaTypes, nameof(mediaTypes));
}
