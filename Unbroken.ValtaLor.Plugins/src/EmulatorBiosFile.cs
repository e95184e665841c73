/*
 * Describes one BIOS file an emulator may need: where it lives, its file name, whether it is
 * required, and an optional description, MD5 string and owning group.
 */
namespace Unbroken.ValtaLor.Plugins;

public class EmulatorBiosFile
{
    public EmulatorBiosGroup ApplicableGroup { get; }

    public string Description { get; }

    public string FileName { get; }

    public string Location { get; }

    public string Md5 { get; }

    public bool Required { get; }

    /// <summary>
    /// Only location, fileName and required must be passed; the other three default to null and are
    /// stored as given, with no null checks.
    /// </summary>
    public EmulatorBiosFile(string location, string fileName, bool required, string description = null, string md5 = null, EmulatorBiosGroup group = null)
    {
        Location = location;
        FileName = fileName;
        Required = required;
        Description = description;
        Md5 = md5;
        ApplicableGroup = group;
    }

    /// <summary>
    /// Returning FileName lets lists and bindings show the file name without a custom template.
    /// </summary>
    public override string ToString()
    {
        return FileName;
    }
}
