using Unbroken.ValtaLor.Plugins.Models.Actions;

namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// Whether an emulator update is offered.
/// </summary>
public enum EmulatorUpdateDisposition
{
    /// <summary>
    /// NoUpdateAvailable is zero, so a default disposition offers nothing.
    /// </summary>
    NoUpdateAvailable,
    UpdateAvailable,
    Suppressed,
}

/// <summary>
/// How an installed emulator version relates to another version.
/// </summary>
public enum EmulatorVersionRelation
{
    /// <summary>
    /// Unknown is zero, so an unset relation makes no ordering claim.
    /// </summary>
    Unknown,
    InstalledOlder,
    Equivalent,
    InstalledNewer,
}

/// <summary>
/// Well-known emulator setting keys.
/// </summary>
public static class EmulatorSettingKeys
{
    /// <summary>
    /// Each constant's value equals its name.
    /// </summary>
    public const string BorderlessFullscreen = "BorderlessFullscreen";
    public const string SettingsEnabled = "SettingsEnabled";
}
