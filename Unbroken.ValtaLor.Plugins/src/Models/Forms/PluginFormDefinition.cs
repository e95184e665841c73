/*
 * Holds a form's top-level elements along with a flattened list of every field found by walking
 * groups depth-first. Construction throws if any element is null or if two fields share an ID.
 */
using System;
using System.Collections.Generic;

namespace Unbroken.ValtaLor.Plugins.Models.Forms;

public sealed class PluginFormDefinition
{
    /// <summary>
    /// IReadOnlyList is covariant, so a field list can be passed straight to the element-based
    /// constructor without copying.
    /// </summary>
    public PluginFormDefinition(IReadOnlyList<PluginFormField> fields)
        : this((IReadOnlyList<PluginFormElement>)fields)
    {
    }

    public PluginFormDefinition(IReadOnlyList<PluginFormElement> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);
        // The input list is copied, so later edits to the caller's list cannot change Elements.
        Elements = new List<PluginFormElement>(elements).AsReadOnly();

        var flattenedFields = new List<PluginFormField>();
        // IDs are compared case-insensitively, so "Name" and "name" count as duplicates.
        var fieldIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        CollectFields(Elements, flattenedFields, fieldIds);

        Fields = flattenedFields.AsReadOnly();
    }

    public IReadOnlyList<PluginFormElement> Elements { get; }

    public IReadOnlyList<PluginFormField> Fields { get; }

    private static void CollectFields(
        IReadOnlyList<PluginFormElement> elements,
        List<PluginFormField> fields,
        HashSet<string> fieldIds)
    {
        foreach (var element in elements)
        {
            ArgumentNullException.ThrowIfNull(element);

            // A group adds nothing to Fields itself; only the fields nested in it are added, in
            // order. Elements that are neither groups nor fields, such as actions, stay in
            // Elements but are skipped here.
            if (element is PluginFormGroup group)
            {
                CollectFields(group.Elements, fields, fieldIds);
                continue;
            }

            if (element is PluginFormField field)
            {
                if (!fieldIds.Add(field.Id))
                {
                    throw new ArgumentException(
                        "Form field IDs must be unique within a form.",
                        nameof(elements));
                }

                fields.Add(field);
            }
        }
    }
}
