namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// Describes one BIOS file an emulator expects; only the file name is required.
/// </summary>
public sealed class EmulatorBiosRequirement
{
    /// <summary>
    /// The relevant group, if this requirement is constrained by any group.
    /// </summary>
    public EmulatorBiosRequirementGroup? ApplicableGroup { get; }

    /// <summary>
    /// The textual, user-displayable description.
    /// </summary>
    public string? Description { get; }

    /// <summary>
    /// The expected file name of the BIOS file.
    /// </summary>
    public string FileName { get; }

    /// <summary>
    /// The relative path to the containing folder.
    /// </summary>
    public string? Location { get; }

    /// <summary>
    /// The expected MD5 hash of the BIOS file.
    /// </summary>
    public string? Md5 { get; }

    /// <summary>
    /// Whether the BIOS is required.
    /// </summary>
    public bool Required { get; }

    public EmulatorBiosRequirement(
        string location,
        string fileName,
        bool required,
        string? description = default,
        string? md5 = default,
        EmulatorBiosRequirementGroup? group = default)
    {
        // Location is not checked and may be null despite its non-nullable parameter type, so
        // readers must handle a missing folder.
        Location = location;
        FileName = fileName ?? throw new ArgumentNullException(nameof(fileName));
        Required = required;
        Description = description;
        Md5 = md5;
        ApplicableGroup = group;
    }

    /// <summary>
    /// The file name is used as the display text for the requirement.
    /// </summary>
    public override string ToString()
        => FileName;
}
