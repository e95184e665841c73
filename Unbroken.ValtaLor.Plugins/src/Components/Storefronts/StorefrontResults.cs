using Unbroken.ValtaLor.Plugins.Models.Actions;

namespace Unbroken.ValtaLor.Plugins.Components.Storefronts;

/// <summary>
/// Unknown is zero, so a default state claims neither installed nor missing.
/// </summary>
public enum StorefrontClientInstallationState
{
    Unknown,
    NotInstalled,
    Installed,
}

public enum StorefrontClientRuntimeState
{
    /// <summary>
    /// Unknown is zero, so a default runtime state claims no running client.
    /// </summary>
    Unknown,
    Stopped,
    Starting,
    Ready,
}

/// <summary>
/// Prerequisite a plugin requires before a storefront action runs.
/// </summary>
public enum StorefrontActionPrerequisite
{
    None,
    ClientReady,
    ClientRestarted,
}
