namespace Unbroken.ValtaLor.Plugins.Components.Storefronts;

using Unbroken.ValtaLor.Plugins.Models.Items;
using Unbroken.ValtaLor.Plugins.Models.Localization;

/// <summary>
/// Current ownership state for one item exposed by a storefront provider.
/// The item ID identifies the installable/downloadable item; platform is supplied separately
/// when importing or updating, so provider state is not duplicated per platform.
/// </summary>
public sealed class StorefrontItemInfo
{
    /// <summary>
    /// PluginId and ProviderId start empty; inspection sets them through init. The installation
    /// state is range-checked against the enum.
    /// </summary>
    public StorefrontItemInfo(
        string storefrontId,
        string itemId,
        InstallationStatus installationState = InstallationStatus.Unknown,
        bool isInstallationStateManaged = false)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(storefrontId);
        ArgumentException.ThrowIfNullOrWhiteSpace(itemId);
        if (!Enum.IsDefined(installationState))
        {
            throw new ArgumentOutOfRangeException(nameof(installationState));
        }

        StorefrontId = storefrontId;
        ItemId = itemId;
        PluginId = string.Empty;
        ProviderId = string.Empty;
        InstallationState = installationState;
        IsInstallationStateManaged = isInstallationStateManaged;
    }
    /// <summary>
    /// StorefrontId is re-assignable through init after construction. An initializer can overwrite
    /// the value checked above with one that is never checked.
    /// </summary>
    public string StorefrontId { get; init; }
    public string ItemId { get; }
    public InstallationStatus InstallationState { get; }

    /// <summary>
    /// Indicates that <see cref="InstallationState"/> is an externally managed or rare custom
    /// state supplied by this plugin. False means inspection/queue state applies when available.
    /// </summary>
    public bool IsInstallationStateManaged { get; }

    /// <summary>Populated during inspection; empty when constructing a minimal reference.</summary>
    public string PluginId { get; init; }
    public string ProviderId { get; init; }
}
