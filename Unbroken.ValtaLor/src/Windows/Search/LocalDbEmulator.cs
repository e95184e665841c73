using Unbroken.ValtaLor.Search;

namespace Unbroken.ValtaLor.Windows.Search
{
    /// <summary>
    /// An emulator's default AutoHotkey scripts, from its row in the local games database (the
    /// name compares without regard to case); the empty script, which runs nothing, when the
    /// emulator or the script is not there.
    /// </summary>
    public static class LocalDbEmulator
    {
        public static string GetAutoHotkeyScript(string emulatorName) => GetScript("AutoHotkeyScript", emulatorName);
        public static string GetPauseAutoHotkeyScript(string emulatorName) => GetScript("PauseAutoHotkeyScript", emulatorName);
        public static string GetResumeAutoHotkeyScript(string emulatorName) => GetScript("ResumeAutoHotkeyScript", emulatorName);
        public static string GetResetAutoHotkeyScript(string emulatorName) => GetScript("ResetAutoHotkeyScript", emulatorName);
        public static string GetSaveStateAutoHotkeyScript(string emulatorName) => GetScript("SaveStateAutoHotkeyScript", emulatorName);
        public static string GetLoadStateAutoHotkeyScript(string emulatorName) => GetScript("LoadStateAutoHotkeyScript", emulatorName);
        public static string GetSwapDiscsAutoHotkeyScript(string emulatorName) => GetScript("SwapDiscsAutoHotkeyScript", emulatorName);
        public static string GetExitAutoHotkeyScript(string emulatorName) => GetScript("ExitAutoHotkeyScript", emulatorName);

        private static string GetScript(string column, string emulatorName) =>
            LocalDb.QueryFirst($"""SELECT "{column}" FROM "Emulators" WHERE "Name" = $value""", emulatorName,
                reader => reader.IsDBNull(0) ? string.Empty : reader.GetString(0), string.Empty);
    }
}
