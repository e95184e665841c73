/*
 * Describes how a storefront is shown to users: an optional description and icon, optional import
 * presentation with its platforms and wizard, and search aliases. Each constructor lets optional
 * strings be null but rejects them when empty or whitespace. Incoming collections pass through
 * StorefrontContractGuard, which rejects null entries and stores a read-only copy, so later
 * changes to the caller's list do not reach the built object. StorefrontImportPlatforms merges its
 * default platform into the platform set and drops case-insensitive duplicates.
 */
namespace Unbroken.ValtaLor.Plugins.Components.Storefronts;

using System.Collections.ObjectModel;
using Unbroken.ValtaLor.Plugins.Models.Localization;

public sealed class StorefrontPresentation
{
    /// <summary>
    /// Starts empty, so SearchAliases is never null when the initializer is not used.
    /// </summary>
    private IReadOnlyList<StorefrontSearchAliasDescriptor> searchAliases = [];

    public StorefrontPresentation(PluginText? description = null, string? iconResourceId = null)
    {
        // Null means no icon; an empty or whitespace id throws instead of being treated as absent.
        StorefrontContractGuard.ThrowIfNullOrWhiteSpaceWhenNotNull(iconResourceId, nameof(iconResourceId));
        Description = description;
        IconResourceId = iconResourceId;
    }

    public PluginText? Description { get; }
    public string? IconResourceId { get; }
    public StorefrontImportPresentation? Import { get; init; }
    public IReadOnlyList<StorefrontSearchAliasDescriptor> SearchAliases
    {
        get => searchAliases;
        // A null list or a null alias throws ArgumentNullException naming SearchAliases; otherwise
        // a read-only copy is stored.
        init => searchAliases = StorefrontContractGuard.CopyList(value, nameof(SearchAliases));
    }
}

/// <summary>
/// One search alias: the value must be non-blank, and the resource key may be null but not blank.
/// </summary>
public sealed class StorefrontSearchAliasDescriptor
{
    public StorefrontSearchAliasDescriptor(string value, string? resourceKey = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        StorefrontContractGuard.ThrowIfNullOrWhiteSpaceWhenNotNull(resourceKey, nameof(resourceKey));
        Value = value;
        ResourceKey = resourceKey;
    }

    public string Value { get; }
    public string? ResourceKey { get; }
}

public sealed class StorefrontImportPresentation
{
    public StorefrontImportPlatforms? Platforms { get; init; }

    public StorefrontImportPresentation(
        PluginText? header = null,
        PluginText? description = null,
        PluginText? menuItem = null,
        string? iconResourceId = null)
    {
        StorefrontContractGuard.ThrowIfNullOrWhiteSpaceWhenNotNull(
            iconResourceId,
            nameof(iconResourceId));
        // An import presentation with nothing to show is refused; any single non-null argument,
        // such as only an icon id, is enough.
        if (header is null && description is null && menuItem is null && iconResourceId is null)
        {
            throw new ArgumentException(
                "At least one import presentation text or icon is required.");
        }

        Header = header;
        Description = description;
        MenuItem = menuItem;
        IconResourceId = iconResourceId;
    }

    public PluginText? Description { get; }
    public PluginText? Header { get; }
    public string? IconResourceId { get; }
    public PluginText? MenuItem { get; }
    public StorefrontImportWizardPresentation? Wizard { get; init; }
}

public sealed class StorefrontImportPlatforms
{
    public StorefrontImportPlatforms(
        string defaultPlatform,
        IReadOnlyCollection<string> platforms)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(defaultPlatform);
        ArgumentNullException.ThrowIfNull(platforms);
        foreach (var platform in platforms)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(platform);
        }

        DefaultPlatform = defaultPlatform;
        // The default is appended before Distinct, so it is always in Platforms even when the
        // caller left it out. With platforms ["PC", "pc"] and default "Pc", a single entry
        // remains, so the spelling kept may differ from DefaultPlatform.
        Platforms = Array.AsReadOnly(platforms
            .Append(defaultPlatform)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray());
    }

    public string DefaultPlatform { get; }
    public IReadOnlyCollection<string> Platforms { get; }
}

/// <summary>
/// Shared checks and copies for storefront contract values; each failure names the parameter it was
/// given rather than the element.
/// </summary>
internal static class StorefrontContractGuard
{
    /// <summary>
    /// A null collection or any null element throws ArgumentNullException; the result is a
    /// read-only copy.
    /// </summary>
    public static IReadOnlyCollection<T> CopyCollection<T>(
        IReadOnlyCollection<T> values,
        string parameterName)
    {
        ArgumentNullException.ThrowIfNull(values, parameterName);
        var copy = new List<T>(values.Count);
        foreach (var value in values)
        {
            ArgumentNullException.ThrowIfNull(value, parameterName);
            copy.Add(value);
        }

        return new ReadOnlyCollection<T>(copy);
    }

    public static IReadOnlyCollection<string> CopyStringCollection(
        IReadOnlyCollection<string> values,
        string parameterName)
    {
        // int.MaxValue as the limit means only the blank-string checks apply.
        return CopyStringCollection(values, parameterName, int.MaxValue);
    }

    public static IReadOnlyCollection<string> CopyStringCollection(
        IReadOnlyCollection<string> values,
        string parameterName,
        int maximumCount)
    {
        ArgumentNullException.ThrowIfNull(values, parameterName);
        // The upfront Count check fails fast. The in-loop check below also catches a collection
        // that yields more items than its Count reported. For example, with maximumCount 2, a
        // third item throws.
        if (values.Count > maximumCount)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }

        var copy = new List<string>(values.Count);
        foreach (var value in values)
        {
            if (copy.Count == maximumCount)
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }

            // Each string must be non-blank; the exception names the collection parameter, not the
            // failing item.
            ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
            copy.Add(value);
        }

        return new ReadOnlyCollection<string>(copy);
    }

    public static IReadOnlyList<T> CopyList<T>(
        IReadOnlyList<T> values,
        string parameterName)
    {
        ArgumentNullException.ThrowIfNull(values, parameterName);
        var copy = new List<T>(values.Count);
        foreach (var value in values)
        {
            ArgumentNullException.ThrowIfNull(value, parameterName);
            copy.Add(value);
        }

        return new ReadOnlyCollection<T>(copy);
    }

    /// <summary>
    /// Null passes; an empty or whitespace string throws.
    /// </summary>
    public static void ThrowIfNullOrWhiteSpaceWhenNotNull(string? value, string parameterName)
    {
        if (value is not null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
        }
    }
}
