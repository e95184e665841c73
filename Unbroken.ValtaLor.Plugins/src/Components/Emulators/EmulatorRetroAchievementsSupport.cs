namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// Represents whether RetroAchievements is supported, enabled, enabled in hardcore mode, and the
/// username and token for the current account.
/// </summary>
/// <param name="isSupported">
/// <see langword="true"/> if RetroAchievements is supported, and should thus be queried.
/// </param>
/// <param name="isEnabled">
/// <see langword="true"/> if RetroAchievements is enabled; otherwise <see langword="false"/>.
/// </param>
/// <param name="isHardcore">
/// <see langword="true"/> if RetroAchievements is enabled and supports hardcore mode.
/// </param>
/// <param name="token">The token for RetroAchievements, or <see langword="null"/> if it's unknown.</param>
/// <param name="username">The name of the current RetroAchievements account, or <see langword="null"/> if it's unknown.</param>
public sealed class EmulatorRetroAchievementsSupport(
    bool isSupported,
    bool isEnabled = false,
    bool isHardcore = false,
    string? username = null,
    string? token = null)
{
    /// <summary>
    /// Gets the current RetroAchievements token if specified.
    /// </summary>
    /// <returns>The current RetroAchievements token for the account if specified, or <see langword="null"/>.</returns>
    public string? CurrentToken { get; } = token;

    /// <summary>
    /// Gets <see langword="true"/> if RetroAchievements is enabled; otherwise <see langword="false"/>.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> if RetroAchievements is enabled for the current emulator; otherwise <see langword="false"/>.
    /// </returns>
    public bool IsEnabled { get; } = isEnabled;

    /// <summary>
    /// Gets <see langword="true"/> if RetroAchievements is enabled and supports hardcore mode.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> if hardcore mode is enabled for RetroAchievements, or <see langword="false"/> if not.
    /// </returns>
    public bool IsHardcore { get; } = isHardcore;

    /// <summary>
    /// Gets <see langword="true"/> if RetroAchievements is supported, and should thus be queried.
    /// </summary>
    /// <returns>
    /// <see langword="true"/> if RetroAchievements is supported (i.e. an emulator or core that supports
    /// it is being launched); otherwise <see langword="false"/>.
    /// </returns>
    public bool IsSupported { get; } = isSupported;

    /// <summary>
    /// Gets the current username for RetroAchievements if specified.
    /// </summary>
    /// <returns>
    /// The current username for RetroAchievements if specified; otherwise <see langword="null"/>.
    /// </returns>
    public string? CurrentUsername { get; } = username;
}
