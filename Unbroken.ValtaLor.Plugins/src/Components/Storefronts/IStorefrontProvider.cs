namespace Unbroken.ValtaLor.Plugins.Components.Storefronts;

public interface IStorefrontProvider : IPluginComponentMetadata
{
    /// <summary>
    /// Explicit contract identity.
    /// </summary>
    string Id { get; }
    /// <summary>
    /// Defaults to Id, so a provider that does not override it reports its contract ID as the
    /// storefront ID.
    /// </summary>
    string StorefrontId => Id;
}
