namespace Unbroken.ValtaLor.Plugins.Components.Storefronts;

/// <summary>
/// Provider-supplied data for a pre-existing item being converted to storefront management.
/// Unverifiable source metadata is absent instead of being inferred from unrelated values.
/// </summary>
public sealed class StorefrontLegacyData
{
    public StorefrontLegacyData(
        string applicationPath,
        IReadOnlyDictionary<string, string>? fields = null)
    {
        // Neither the path nor the dictionary values are checked. A null dictionary becomes an
        // empty ordinal dictionary, so Fields is never null.
        ApplicationPath = applicationPath;
        Fields = fields ?? new Dictionary<string, string>(StringComparer.Ordinal);
    }

    public string ApplicationPath { get; }
    public bool IsAdditionalApplication { get; init; }
    public IReadOnlyDictionary<string, string> Fields { get; }
}
