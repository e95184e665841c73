namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// Represents an authentication credential pair for use with the RetroAchievements service.
/// </summary>
public readonly struct EmulatorRetroAchievementsCredentials
{
    /// <summary>
    /// The authentication token.
    /// </summary>
    public string Token { get; }

    /// <summary>
    /// The username associated with the token.
    /// </summary>
    public string Username { get; }

    /// <summary>
    /// Initializes an instance of <see cref="EmulatorRetroAchievementsCredentials"/>
    /// </summary>
    /// <param name="username">The username.</param>
    /// <param name="token">The authentication token.</param>
    /// <exception cref="ArgumentNullException">When <paramref name="username"/> or <paramref name="token"/> is <see langword="null"/>.</exception>
    public EmulatorRetroAchievementsCredentials(string username, string token)
    {
        // Only null is rejected, so an empty username or token is accepted.
        Username = username ?? throw new ArgumentNullException(nameof(username));
        Token = token ?? throw new ArgumentNullException(nameof(token));
    }
}
