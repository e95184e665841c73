namespace Unbroken.ValtaLor.Plugins.Models.Items;

/// <summary>
/// Lists ten installation states. Unknown has value zero, so a defaulted field reads as Unknown.
/// </summary>
public enum InstallationStatus
{
    Unknown,
    NotInstalled,
    Uninstalling,
    Installed,
    Installing,
    InstallPaused,
    NeedsUpdating,
    Updating,
    UpdatePaused,
    Missing
}
