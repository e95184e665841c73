/*
 * Descriptors and payloads for importing games and applications from a discovery source. They
 * cover a validated source descriptor, the import request for one game, the request to recognize
 * an application path, and import details with their additional application entries. Required
 * strings are checked for null or whitespace. Optional paths are null or non-blank through
 * GameDiscoveryGuard, and collections are copied with GameDiscoveryGuard.CopyCollection.
 */
using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Components.GameDiscovery;

/// <summary>Describes one game-source account or store the plugin may import from.</summary>
public sealed class GameDiscoverySourceDescriptor
{
    public GameDiscoverySourceDescriptor(string sourceId, PluginText displayName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceId);
        ArgumentNullException.ThrowIfNull(displayName);
        // A source id has at most 128 characters, starts with a lowercase ASCII letter or digit,
        // and otherwise contains only those plus '.', '_' and '-'. For example, "store.main-1"
        // passes, "Store" fails on the uppercase letter, "_x" fails on its first character and "a
        // b" fails on the space. sourceId[0] cannot be out of range because the blank check above
        // already rejected empty strings.
        if (sourceId.Length > 128 ||
            !IsAlphaNumeric(sourceId[0]) ||
            sourceId.Any(value => !(IsAlphaNumeric(value) || value is '.' or '_' or '-')))
            throw new ArgumentException("Invalid discovery source ID.", nameof(sourceId));
        SourceId = sourceId;
        DisplayName = displayName;
    }

    public string SourceId { get; }
    public PluginText DisplayName { get; }
    public string? IconResourceId { get; init; }
    public bool InstalledGamesRequireAccount { get; init; }
    public bool LibraryGamesRequireAccount { get; init; }

    /// <summary>
    /// Only ASCII a–z and 0–9 count, so uppercase and non-ASCII letters are rejected, unlike with
    /// char.IsLetterOrDigit.
    /// </summary>
    private static bool IsAlphaNumeric(char value) =>
        value is >= 'a' and <= 'z' or >= '0' and <= '9';
}

/// <summary>Describes an importable game without launching or configuring it.</summary>
public sealed class GameImportRequest
{
    public GameImportRequest(
        Models.Items.ProviderItemContext game,
        string title,
        string? installDirectory = null,
        string? applicationPath = null)
    {
        ArgumentNullException.ThrowIfNull(game);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        // Install directory and application path may be omitted, but if given they must contain
        // non-whitespace text.
        GameDiscoveryGuard.ThrowIfNullOrWhiteSpaceWhenNotNull(installDirectory, nameof(installDirectory));
        GameDiscoveryGuard.ThrowIfNullOrWhiteSpaceWhenNotNull(applicationPath, nameof(applicationPath));
        Game = game;
        Title = title;
        InstallDirectory = installDirectory;
        ApplicationPath = applicationPath;
    }

    public Models.Items.ProviderItemContext Game { get; }
    public string Title { get; }
    public string? InstallDirectory { get; }
    public string? ApplicationPath { get; }
}

public sealed class ApplicationRecognitionRequest
{
    public ApplicationRecognitionRequest(string applicationPath, string title, string? alternateTitle = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ApplicationPath = applicationPath;
        Title = title;
        // alternateTitle is stored without any check, so it may be null, empty or whitespace.
        AlternateTitle = alternateTitle;
    }

    public string ApplicationPath { get; }
    public string Title { get; }
    public string? AlternateTitle { get; }
}

public sealed class GameImportDetails
{
    public GameImportDetails(
        string applicationPath,
        IReadOnlyCollection<AdditionalApplicationImportEntry>? additionalApplications = null,
        bool isComplete = true)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationPath);
        ApplicationPath = applicationPath;
        // Omitted additional applications become an empty list; a null entry throws
        // ArgumentNullException naming additionalApplications.
        AdditionalApplications = GameDiscoveryGuard.CopyCollection(
            additionalApplications ?? [],
            nameof(additionalApplications));
        IsComplete = isComplete;
    }

    public string ApplicationPath { get; }
    public IReadOnlyCollection<AdditionalApplicationImportEntry> AdditionalApplications { get; }
    public bool IsComplete { get; }
    /// <summary>
    /// These optional values come from initializers and are stored without validation.
    /// </summary>
    public string? RootDirectory { get; init; }
    public string? SuggestedPlatform { get; init; }
    public Models.Items.ProviderItemData? ProviderData { get; init; }
}

public sealed class AdditionalApplicationImportEntry
{
    public AdditionalApplicationImportEntry(PluginText name, string applicationPath)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationPath);
        Name = name;
        ApplicationPath = applicationPath;
    }

    public PluginText Name { get; }
    public string ApplicationPath { get; }
    public Models.Items.ProviderItemData? ProviderData { get; init; }
}
