namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// Groups BIOS requirements. AllItemsRequired only has effect when the group itself is required.
/// </summary>
public sealed class EmulatorBiosRequirementGroup
{
    /// <summary>
    /// Whether all items in the group are required, if the group itself is required.
    /// </summary>
    public bool AllItemsRequired { get; }

    /// <summary>
    /// The user-displayable description of this group.
    /// </summary>
    public string Description { get; }

    /// <summary>
    /// The unique identifier of this group.
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// Whether this group is required.
    /// </summary>
    public bool IsGroupRequired { get; }

    public EmulatorBiosRequirementGroup(
        string id,
        string description,
        bool isRequired,
        bool allItemsRequired)
    {
        // Required members
        Id = id ?? throw new ArgumentNullException(nameof(id));
        Description = description ?? throw new ArgumentNullException(nameof(description));
        // The constructor argument isRequired is stored as IsGroupRequired.
        IsGroupRequired = isRequired;
        AllItemsRequired = allItemsRequired;
    }

    /// <summary>
    /// The description is used as the display text for the group.
    /// </summary>
    public override string ToString()
        => Description;
}
