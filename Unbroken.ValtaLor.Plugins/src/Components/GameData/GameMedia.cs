namespace Unbroken.ValtaLor.Plugins.Components.GameData;

/// <summary>
/// One downloadable media item for a game.
/// </summary>
public sealed class GameMedia
{
    /// <summary>
    /// Both fields stay null unless a positive size is initialized, and null means no resize
    /// target.
    /// </summary>
    private int? targetHeight;
    private int? targetWidth;

    /// <summary>
    /// Creates a media item.
    /// </summary>
    /// <param name="mediaType">Media type ID.</param>
    /// <param name="url">Provider download URL.</param>
    public GameMedia(string mediaType, string url)
    {
        // Both are required, so a media item always has a type ID and a download URL that are not
        // blank.
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaType);
        ArgumentException.ThrowIfNullOrWhiteSpace(url);

        MediaType = mediaType;
        Url = url;
    }

    /// <summary>
    /// Gets the media type ID.
    /// </summary>
    public string MediaType { get; }

    /// <summary>
    /// Gets the provider download URL.
    /// </summary>
    public string Url { get; }

    /// <summary>
    /// Gets the provider-specific media name.
    /// </summary>
    public string? Name { get; init; }

    /// <summary>
    /// Gets the region associated with the media.
    /// </summary>
    public string? Region { get; init; }

    /// <summary>
    /// Gets the provider-supplied CRC32 value.
    /// </summary>
    [CLSCompliant(false)]
    public uint? Crc32 { get; init; }

    /// <summary>
    /// Gets the source video codec supplied by the provider.
    /// </summary>
    public string? SourceVideoCodec { get; init; }

    /// <summary>
    /// Gets a value indicating whether the provider preferred this media item.
    /// </summary>
    public bool IsPreferred { get; init; }

    /// <summary>
    /// Gets an overlay URL when the provider returned an overlay image and the media type can store one.
    /// </summary>
    public string? OverlayUrl { get; init; }

    /// <summary>
    /// Gets a provider-declared image target width. ValtaLor resizes image media to this width when creating an image variant.
    /// </summary>
    public int? TargetWidth
    {
        get => targetWidth;
        init
        {
            // A null value passes because null compares false with 0; only zero or negative sizes
            // throw.
            if (value <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            targetWidth = value;
        }
    }

    /// <summary>
    /// Gets a provider-declared image target height. ValtaLor resizes image media to this height when creating an image variant.
    /// </summary>
    public int? TargetHeight
    {
        get => targetHeight;
        init
        {
            if (value <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value));
            }

            targetHeight = value;
        }
    }
}
