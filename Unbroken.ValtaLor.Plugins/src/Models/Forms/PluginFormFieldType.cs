namespace Unbroken.ValtaLor.Plugins.Models.Forms;

/// <summary>
/// Lists the input kinds a plugin form field can declare. Text has value zero, so it is the
/// default.
/// </summary>
public enum PluginFormFieldType
{
    Text,
    Secret,
    Boolean,
    Choice,
    Integer,
    FilePath,
    FolderPath
}
