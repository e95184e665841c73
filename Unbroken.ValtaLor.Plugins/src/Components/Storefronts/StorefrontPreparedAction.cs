namespace Unbroken.ValtaLor.Plugins.Components.Storefronts;

using Unbroken.ValtaLor.Plugins.Models.Actions;
using Unbroken.ValtaLor.Plugins.Models.Items;

/// <summary>
/// Adds storefront-specific preparation semantics without widening the shared action model.
/// Stable ValtaLor properties belong on the managed application itself; this carries only a
/// newly proposed provider reference that Core must review before adding or updating it.
/// </summary>
public sealed class StorefrontPreparedAction : PreparedAction
{
    public StorefrontPreparedAction(
        ActionPlan entryPlan,
        ActionPresentation presentation = ActionPresentation.DirectExecution,
        ActionObservation observation = ActionObservation.EntryProcessStarted,
        ProviderItemData? proposedProviderData = null,
        StorefrontActionPrerequisite prerequisite = StorefrontActionPrerequisite.None)
        : base(entryPlan, presentation, observation)
    {
        // The base constructor already checked these arguments and threw on failure, so these
        // checks repeat it; only the prerequisite is new here.
        ArgumentNullException.ThrowIfNull(entryPlan);
        if (!Enum.IsDefined(presentation))
        {
            throw new ArgumentOutOfRangeException(nameof(presentation));
        }

        if (!Enum.IsDefined(observation))
        {
            throw new ArgumentOutOfRangeException(nameof(observation));
        }

        // Prerequisite defaults to None. An undefined cast value is rejected like the other enums.
        if (!Enum.IsDefined(prerequisite))
        {
            throw new ArgumentOutOfRangeException(nameof(prerequisite));
        }

        ProposedProviderData = proposedProviderData;
        Prerequisite = prerequisite;
    }

    public StorefrontActionPrerequisite Prerequisite { get; }

    /// <summary>Review data for changing an existing reference, or first-use data.</summary>
    public ProviderItemData? ProposedProviderData { get; }
}
