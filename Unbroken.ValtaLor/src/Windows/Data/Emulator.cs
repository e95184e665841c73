/*
 * An emulator record holding its launch, script and startup-screen settings, each exported as a
 * column, plus the list of its EmulatorPlatform records. Callers work with that list through three
 * methods: one returns a copy, one creates a record already tied to this emulator, and one removes
 * a record obtained from here.
 */
using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.SourceGenerators;

namespace Unbroken.ValtaLor.Windows.Data;

/// <summary>
/// An emulator of the library. Its per-platform settings are kept in Platforms and saved as
/// EmulatorPlatform records that carry its Id.
/// </summary>
[DataItem]
public partial class Emulator : DataItem, IEmulator
{
    /// <summary>
    /// Each new instance gets a fresh GUID. EmulatorPlatform records copy this value when created,
    /// so changing it later leaves existing records holding the old Id.
    /// </summary>
    [DataTableExport("ID")] public string Id { get; set; } = Guid.NewGuid().ToString();

    [DataTableExport] public string Title { get; set; } = string.Empty;
    [DataTableExport] public string ApplicationPath { get; set; } = string.Empty;
    [DataTableExport] public string CommandLine { get; set; } = string.Empty;
    [DataTableExport] public string DefaultPlatform { get; set; } = string.Empty;
    [DataTableExport] public string AdditionalFileTypes { get; set; } = string.Empty;
    [DataTableExport] public bool NoQuotes { get; set; }
    [DataTableExport] public bool NoSpace { get; set; }
    [DataTableExport] public bool HideConsole { get; set; }
    [DataTableExport] public bool FileNameWithoutExtensionAndPath { get; set; }
    [DataTableExport] public string AutoHotkeyScript { get; set; } = string.Empty;
    [DataTableExport] public string PauseAutoHotkeyScript { get; set; } = string.Empty;
    [DataTableExport] public string ResumeAutoHotkeyScript { get; set; } = string.Empty;
    [DataTableExport] public string ResetAutoHotkeyScript { get; set; } = string.Empty;
    [DataTableExport] public string SaveStateAutoHotkeyScript { get; set; } = string.Empty;
    [DataTableExport] public string LoadStateAutoHotkeyScript { get; set; } = string.Empty;
    [DataTableExport] public string SwapDiscsAutoHotkeyScript { get; set; } = string.Empty;
    [DataTableExport] public string ExitAutoHotkeyScript { get; set; } = string.Empty;
    [DataTableExport] public bool AutoExtract { get; set; }
    [DataTableExport] public bool UseStartupScreen { get; set; }
    [DataTableExport] public bool HideAllNonExclusiveFullscreenWindows { get; set; }
    [DataTableExport] public int StartupLoadDelay { get; set; }
    [DataTableExport] public int StartupScreenPostLaunchDisplayTime { get; set; }
    [DataTableExport] public bool MonitorStartupShutdownWithProcess { get; set; }
    [DataTableExport] public bool ForceFrontendFocusOnShutdown { get; set; }
    [DataTableExport] public bool HideMouseCursorInGame { get; set; }
    [DataTableExport] public bool DisableShutdownScreen { get; set; }
    [DataTableExport] public bool AggressiveWindowHiding { get; set; }
    [DataTableExport] public bool EnableHardcoreAchievements { get; set; }
    [DataTableExport] public bool UsePauseScreen { get; set; }
    [DataTableExport] public bool SuspendProcessOnPause { get; set; }
    [DataTableExport] public bool ForcefulPauseScreenActivation { get; set; }

    /// <summary>
    /// The property is get-only, so the list itself can't be replaced, but its contents can change
    /// through the methods below or directly.
    /// </summary>
    public List<EmulatorPlatform> Platforms { get; } = new List<EmulatorPlatform>();

    public IEmulatorPlatform[] GetAllEmulatorPlatforms()
    {
        // Returns a copy, so changes to the returned array don't reach Platforms.
        return Platforms.ToArray();
    }

    public IEmulatorPlatform AddNewEmulatorPlatform()
    {
        // EmulatorId is set here, before the caller fills in the rest of the record.
        var emulatorPlatform = new EmulatorPlatform { EmulatorId = Id };
        Platforms.Add(emulatorPlatform);
        return emulatorPlatform;
    }

    public bool TryRemoveEmulatorPlatform(IEmulatorPlatform emulatorPlatform)
    {
        // Returns false when the argument is another IEmulatorPlatform implementation or isn't in
        // the list; otherwise only its first match is removed.
        return emulatorPlatform is EmulatorPlatform record && Platforms.Remove(record);
    }
}
