using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Components.GameData;

/// <summary>
/// Describes a provider's preparation for a refresh.
/// </summary>
public sealed class GameDataPreparation
{
    /// <summary>
    /// Creates preparation information.
    /// </summary>
    /// <param name="requiresAccount">Indicates whether completing the refresh requires account setup.</param>
    public GameDataPreparation(bool requiresAccount)
    {
        // This only records the flag; Prompt and ProgressText are set separately and may stay null
        // even when an account is required.
        RequiresAccount = requiresAccount;
    }

    /// <summary>
    /// Gets a value indicating whether completing the refresh requires account setup.
    /// </summary>
    public bool RequiresAccount { get; }

    /// <summary>
    /// Gets text to show before account setup and refresh work.
    /// </summary>
    public PluginText? Prompt { get; init; }

    /// <summary>
    /// Gets text ValtaLor can show while waiting for account setup and refresh work.
    /// </summary>
    public PluginText? ProgressText { get; init; }
}
