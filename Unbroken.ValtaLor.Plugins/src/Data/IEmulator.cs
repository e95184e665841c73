/*
 * Holds the settings for one emulator. These are launch path and command-line switches, AutoHotkey
 * script text for each in-game action, and startup and shutdown screen options. A child list of
 * per-platform entries is reached only through the Get, Add and TryRemove trio at the end.
 */
namespace Unbroken.ValtaLor.Plugins.Data;

public interface IEmulator
{
    string ApplicationPath { get; set; }
    string CommandLine { get; set; }
    string DefaultPlatform { get; set; }
    /// <summary>
    /// Id has no setter, so it cannot be reassigned through this interface.
    /// </summary>
    string Id { get; }
    string Title { get; set; }
    bool NoQuotes { get; set; }
    bool NoSpace { get; set; }
    bool HideConsole { get; set; }
    bool FileNameWithoutExtensionAndPath { get; set; }

    string AutoHotkeyScript { get; set; }
    string PauseAutoHotkeyScript { get; set; }
    string ResumeAutoHotkeyScript { get; set; }
    string ResetAutoHotkeyScript { get; set; }
    string SaveStateAutoHotkeyScript { get; set; }
    string LoadStateAutoHotkeyScript { get; set; }
    string SwapDiscsAutoHotkeyScript { get; set; }
    string ExitAutoHotkeyScript { get; set; }

    bool AutoExtract { get; set; }

    bool UseStartupScreen { get; set; }
    bool HideAllNonExclusiveFullscreenWindows { get; set; }
    /// <summary>
    /// Both delays are plain ints, and no unit is declared here.
    /// </summary>
    int StartupLoadDelay { get; set; }
    int StartupScreenPostLaunchDisplayTime { get; set; }
    bool MonitorStartupShutdownWithProcess { get; set; }
    bool ForceFrontendFocusOnShutdown { get; set; }
    bool HideMouseCursorInGame { get; set; }
    bool DisableShutdownScreen { get; set; }
    bool AggressiveWindowHiding { get; set; }
    bool EnableHardcoreAchievements { get; set; }

    /// <summary>
    /// To edit a platform entry, take it from GetAllEmulatorPlatforms or AddNewEmulatorPlatform.
    /// There is no lookup by platform name.
    /// </summary>
    IEmulatorPlatform[] GetAllEmulatorPlatforms();
    IEmulatorPlatform AddNewEmulatorPlatform();
    bool TryRemoveEmulatorPlatform(IEmulatorPlatform emulatorPlatform);
}
