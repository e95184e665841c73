/*
 * Serves as the base for form items, each with a label, a description and an optional visibility
 * condition pairing a key with a value. VisibleWhen never changes the instance it is called on; it
 * returns a shallow copy carrying the condition.
 */
using System;
using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Models.Forms;

public abstract class PluginFormElement
{
    private string visibleWhenKey;
    private string visibleWhenValue;

    /// <summary>
    /// Because the constructor is private protected, only types in this assembly can derive from
    /// this class.
    /// </summary>
    private protected PluginFormElement()
    {
    }

    public abstract PluginText Label { get; }

    public abstract PluginText Description { get; }

    public string VisibleWhenKey => visibleWhenKey;

    public string VisibleWhenValue => visibleWhenValue;

    public virtual PluginFormElement VisibleWhen(string key, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        ArgumentNullException.ThrowIfNull(value);

        // MemberwiseClone is shallow, so the copy shares every reference-typed member with the
        // original.
        var conditionalElement = (PluginFormElement)MemberwiseClone();
        conditionalElement.visibleWhenKey = key;
        conditionalElement.visibleWhenValue = value;
        return conditionalElement;
    }
}
