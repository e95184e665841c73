/*
 * One provider-defined media type offered as a checkbox on the import media page, with an optional
 * display label and a flag saying whether it starts checked.
 */
using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Components.Storefronts;

/// <summary>Describes one checkbox in the generic import media-options page.</summary>
public sealed class StorefrontImportMediaOption
{
    public StorefrontImportMediaOption(
        string mediaType,
        PluginText? displayName = null,
        bool isSelectedByDefault = true)
    {
        // The media type must be non-blank; the wizard presentation also rejects options whose
        // types differ only in letter case.
        ArgumentException.ThrowIfNullOrWhiteSpace(mediaType);
        MediaType = mediaType;
        DisplayName = displayName;
        IsSelectedByDefault = isSelectedByDefault;
    }

    public PluginText? DisplayName { get; }

    public bool IsSelectedByDefault { get; }

    public string MediaType { get; }
}
