/*
 * Optional provider text and settings for the import wizard pages. The constructor takes eight
 * optional texts but requires at least one of them. The other settings come from init accessors:
 * the help address must be absolute, and media options are copied and checked for duplicate media
 * types. Both boolean switches default to true.
 */
using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Components.Storefronts;

/// <summary>Describes provider-specific text and media options shown by the import wizard.</summary>
public sealed class StorefrontImportWizardPresentation
{
    private Uri? noAccessHelpUri;
    /// <summary>
    /// Starts empty, so MediaOptions is an empty collection rather than null when the initializer
    /// omits it.
    /// </summary>
    private IReadOnlyCollection<StorefrontImportMediaOption> mediaOptions = [];

    public StorefrontImportWizardPresentation(
        PluginText? title = null,
        PluginText? welcomeTitle = null,
        PluginText? welcomeDescription = null,
        PluginText? discoveryTitle = null,
        PluginText? discoveryDescription = null,
        PluginText? selectionDescription = null,
        PluginText? noAccessDescription = null,
        PluginText? noGamesDescription = null)
    {
        // Passing all eight arguments as null throws ArgumentException; supplying only title, for
        // example, is enough.
        if (title is null && welcomeTitle is null && welcomeDescription is null &&
            discoveryTitle is null && discoveryDescription is null && selectionDescription is null &&
            noAccessDescription is null && noGamesDescription is null)
            throw new ArgumentException("At least one wizard presentation text is required.");

        Title = title;
        WelcomeTitle = welcomeTitle;
        WelcomeDescription = welcomeDescription;
        DiscoveryTitle = discoveryTitle;
        DiscoveryDescription = discoveryDescription;
        SelectionDescription = selectionDescription;
        NoAccessDescription = noAccessDescription;
        NoGamesDescription = noGamesDescription;
    }

    public PluginText? DiscoveryDescription { get; }

    public PluginText? DiscoveryTitle { get; }

    public PluginText? NoAccessDescription { get; }

    /// <summary>Optional absolute help address for an unavailable library.</summary>
    public Uri? NoAccessHelpUri
    {
        get => noAccessHelpUri;
        init
        {
            // Null is allowed; a relative address such as new Uri("help", UriKind.Relative)
            // throws, while an absolute https address is stored.
            if (value is not null && !value.IsAbsoluteUri)
                throw new ArgumentException("The unavailable-library help URI must be absolute.", nameof(value));

            noAccessHelpUri = value;
        }
    }

    /// <summary>Accessible and visible text for the optional unavailable-library help action.</summary>
    public PluginText? NoAccessHelpLabel { get; init; }

    public PluginText? NoGamesDescription { get; }

    /// <summary>Provider-owned import media options.</summary>
    public IReadOnlyCollection<StorefrontImportMediaOption> MediaOptions
    {
        get => mediaOptions;
        init
        {
            // The incoming collection is copied first and the duplicate check runs on that copy,
            // so the list that passed the check is the one stored.
            IReadOnlyCollection<StorefrontImportMediaOption> copiedOptions =
                StorefrontContractGuard.CopyCollection(value, nameof(value));
            // Media types are grouped ignoring case, so "Screenshot" and "screenshot" count as
            // duplicates and the whole assignment throws.
            if (copiedOptions.GroupBy(option => option.MediaType, StringComparer.OrdinalIgnoreCase)
                .Any(group => group.Count() > 1))
                throw new ArgumentException(
                    "Import media options cannot contain duplicate media types.",
                    nameof(value));
            mediaOptions = copiedOptions;
        }
    }

    /// <summary>Controls only the standard EmuMovies media options. Custom provider options are always shown.</summary>
    public bool ShowEmuMoviesMediaOptions { get; init; } = true;

    /// <summary>Label for the option that prioritizes storefront metadata.</summary>
    public PluginText? PrioritizeStorefrontMetadataLabel { get; init; }

    public PluginText? SelectionDescription { get; }

    /// <summary>Controls whether the generic manual-search action is exposed for this source.</summary>
    public bool SupportsManualSearch { get; init; } = true;

    public PluginText? Title { get; }

    public PluginText? WelcomeDescription { get; }

    public PluginText? WelcomeTitle { get; }
}
