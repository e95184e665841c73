namespace Unbroken.ValtaLor.Windows.Search
{
    /// <summary>
    /// An emulator's default AutoHotkey scripts. The local database has no column for them and no
    /// default script ships, so every emulator gets none: the empty script, which runs nothing.
    /// </summary>
    public static class LocalDbEmulator
    {
        public static string GetAutoHotkeyScript(string emulatorName) => string.Empty;
        public static string GetPauseAutoHotkeyScript(string emulatorName) => string.Empty;
        public static string GetResumeAutoHotkeyScript(string emulatorName) => string.Empty;
        public static string GetResetAutoHotkeyScript(string emulatorName) => string.Empty;
        public static string GetSaveStateAutoHotkeyScript(string emulatorName) => string.Empty;
        public static string GetLoadStateAutoHotkeyScript(string emulatorName) => string.Empty;
        public static string GetSwapDiscsAutoHotkeyScript(string emulatorName) => string.Empty;
        public static string GetExitAutoHotkeyScript(string emulatorName) => string.Empty;
    }
}
