namespace Unbroken.ValtaLor.Data;

/// <summary>
/// The stored fields of a library platform that the core reads.
/// </summary>
public class PlatformBase : DataItem
{
    [DataTableExport]
    public string Name { get; set; }
}
