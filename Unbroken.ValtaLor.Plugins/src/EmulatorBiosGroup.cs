/*
 * Groups BIOS files under an id and description, with a flag for whether the group is required and
 * a flag for whether all of its items are.
 */
using System;

namespace Unbroken.ValtaLor.Plugins;

public class EmulatorBiosGroup
{
    public string Description { get; }

    public string Id { get; }

    public bool IsGroupRequired { get; }

    public bool AllItemsRequired { get; }

    public EmulatorBiosGroup(string id, string description, bool isRequired, bool allItemsRequired)
    {
        Id = id;
        Description = description;
        IsGroupRequired = isRequired;
        AllItemsRequired = allItemsRequired;
    }

    /// <summary>
    /// The requirements text sets AllItemsRequired only when it equals "all" in any letter case.
    /// For example, "ALL" gives true, while "any", an empty string or null give false.
    /// </summary>
    public EmulatorBiosGroup(string id, string description, bool isRequired, string requirements)
    {
        Id = id;
        Description = description;
        IsGroupRequired = isRequired;
        AllItemsRequired = string.Equals("all", requirements, StringComparison.InvariantCultureIgnoreCase);
    }

    public override string ToString()
    {
        return Description;
    }
}
