namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// Represents a request regarding a RetroAchievements account.
/// </summary>
/// <param name="applicationPath">
/// The full path to the emulator or core being launched.
/// </param>
/// <param name="username">RetroAchievements username.</param>
/// <param name="token">The RetroAchievements token for the given account.</param>
/// <param name="enable">If true, RetroAchievements should be enabled.</param>
/// <param name="hardcore">
/// If true, RetroAchievements hardcore mode should be enabled.
/// </param>
public sealed class EmulatorRetroAchievementsCredentialsRequest(string applicationPath, string username, string token, bool enable, bool hardcore)
{
    /// <summary>
    /// Gets the full emulator or core application path that will relate to RetroAchievements.
    /// </summary>
    public string EmulatorApplicationPath { get; } = applicationPath ?? throw new ArgumentNullException(nameof(applicationPath));

    /// <summary>
    /// Gets a value indicating whether RetroAchievements hardcore mode should be enabled.
    /// </summary>
    public bool HardcoreEnabled { get; } = hardcore;

    /// <summary>
    /// Gets a value indicating whether RetroAchievements should be enabled.
    /// </summary>
    public bool IsEnabled { get; } = enable;

    /// <summary>
    /// Gets the RetroAchievements token for the account if needed.
    /// </summary>
    public string Token { get; } = token ?? throw new ArgumentNullException(nameof(token));

    /// <summary>
    /// Gets the RetroAchievements username if needed.
    /// </summary>
    public string Username { get; } = username ?? throw new ArgumentNullException(nameof(username));
}
