/*
 * One emulator's settings for one platform, saved with the emulator's Id in the EmulatorID column.
 */
using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.SourceGenerators;

namespace Unbroken.ValtaLor.Windows.Data;

/// <summary>
/// One platform's settings under one emulator, tied to it by EmulatorId.
/// </summary>
[DataItem]
public partial class EmulatorPlatform : DataItem, IEmulatorPlatform
{
    /// <summary>
    /// Leaves every string empty, for callers that set properties one by one, as
    /// Emulator.AddNewEmulatorPlatform does.
    /// </summary>
    public EmulatorPlatform()
    {
    }

    public EmulatorPlatform(string emulatorId, string platform, string commandLine, bool isDefault, bool m3uDiscLoadEnabled = false)
    {
        EmulatorId = emulatorId;
        Platform = platform;
        // Only commandLine is replaced with empty text when null; a null emulatorId or platform is
        // stored as given.
        CommandLine = commandLine ?? string.Empty;
        IsDefault = isDefault;
        M3uDiscLoadEnabled = m3uDiscLoadEnabled;
    }

    [DataTableExport("EmulatorID")] public string EmulatorId { get; set; } = string.Empty;
    [DataTableExport] public string Platform { get; set; } = string.Empty;
    [DataTableExport] public string CommandLine { get; set; } = string.Empty;
    [DataTableExport] public bool IsDefault { get; set; }
    /// <summary>
    /// Nullable, so a record can leave AutoExtract unset (null) as a state distinct from false.
    /// </summary>
    [DataTableExport] public bool? AutoExtract { get; set; }
    [DataTableExport] public bool M3uDiscLoadEnabled { get; set; }
}
