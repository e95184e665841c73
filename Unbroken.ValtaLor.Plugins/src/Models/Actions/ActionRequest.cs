/*
 * Pairs a required action context with an optional default plan; ItemId is read through the
 * context.
 */
namespace Unbroken.ValtaLor.Plugins.Models.Actions;

public sealed class ActionRequest
{
    public ActionRequest(ActionContext item, ActionPlan? defaultPlan = null)
    {
        ArgumentNullException.ThrowIfNull(item);
        Item = item;
        DefaultPlan = defaultPlan;
    }

    public ActionContext Item { get; }
    public string ItemId => Item.ItemId;
    public ActionPlan? DefaultPlan { get; }
}
