/*
 * Identifies an item by a required ID and can attach a provider-specific payload tagged with a
 * format name and a version. The payload's format length, version and payload length are all
 * bounds-checked.
 */
using System;

namespace Unbroken.ValtaLor.Plugins.Models.Items;

public class ProviderItemContext
{
    public ProviderItemContext(
        string itemId,
        ProviderItemData providerData = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(itemId);

        ItemId = itemId;
        ProviderData = providerData;
    }

    public string ItemId { get; }

    public ProviderItemData ProviderData { get; }
}

public sealed class ProviderItemData
{
    /// <summary>
    /// Both limits count UTF-16 characters, not bytes.
    /// </summary>
    public const int MaximumFormatLength = 128;

    public const int MaximumPayloadLength = 65536;

    public ProviderItemData(string format, int version, string payload)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(format);
        ArgumentNullException.ThrowIfNull(payload);

        if (format.Length > MaximumFormatLength)
        {
            throw new ArgumentOutOfRangeException(nameof(format));
        }

        // Versions start at 1; zero and negative values throw.
        if (version <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(version));
        }

        // A payload of exactly 65536 characters is accepted and 65537 is rejected. An empty
        // payload is allowed.
        if (payload.Length > MaximumPayloadLength)
        {
            throw new ArgumentOutOfRangeException(nameof(payload));
        }

        Format = format;
        Version = version;
        Payload = payload;
    }

    public string Format { get; }

    public string Payload { get; }

    public int Version { get; }
}
