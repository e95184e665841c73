namespace Unbroken.ValtaLor.Plugins.Models.Actions;

using Unbroken.ValtaLor.Plugins.Models.Items;

/// <summary>
/// ApplicationPath, Title and Platform are optional hints with no validation; only the item ID
/// passes to the base context.
/// </summary>
public class ActionContext(string itemId, ProviderItemData? providerData = null)
    : ProviderItemContext(itemId, providerData)
{
    public string? ApplicationPath { get; init; }
    public string? Title { get; init; }
    public string? Platform { get; init; }

    /// <summary>
    /// True when the requested download/save item is represented by a ValtaLor additional
    /// application. False identifies main-game files, including multi-disc choices that ValtaLor
    /// stores in Game.DiscFilePaths rather than as additional applications.
    /// </summary>
    public bool IsAdditionalApplication { get; init; }
}
