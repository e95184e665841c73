/*
 * A labelled group of form elements that stores a read-only copy of its children and narrows
 * VisibleWhen to return the group type so calls can be chained.
 */
namespace Unbroken.ValtaLor.Plugins.Models.Forms;

using Unbroken.ValtaLor.Plugins.Models.Localization;

public sealed class PluginFormGroup : PluginFormElement
{
    /// <summary>
    /// A list of fields is passed on as a list of elements through the covariance of IReadOnlyList.
    /// </summary>
    public PluginFormGroup(
        PluginText label,
        IReadOnlyList<PluginFormField> fields)
        : this(label, (IReadOnlyList<PluginFormElement>)fields) { }

    public PluginFormGroup(
        PluginText label,
        IReadOnlyList<PluginFormElement> elements,
        PluginText? description = null)
    {
        ArgumentNullException.ThrowIfNull(elements);
        // The list is copied before checking, so a later change to the caller's list does not
        // affect Elements. Any null entry throws.
        var innerElements = new List<PluginFormElement>(elements);
        foreach (var element in innerElements)
        {
            ArgumentNullException.ThrowIfNull(element);
        }
        Label = label;
        Description = description;
        Elements = innerElements.AsReadOnly();
    }

    public override PluginText Label { get; }
    public override PluginText? Description { get; }
    public IReadOnlyList<PluginFormElement> Elements { get; }

    public override PluginFormGroup VisibleWhen(string key, string value)
    {
        // Narrows the base result so callers keep a PluginFormGroup when chaining.
        return (PluginFormGroup)base.VisibleWhen(key, value);
    }
}
