namespace Unbroken.ValtaLor.Plugins;

public class RetroAchievementSupportResponse
{
    public bool IsEnabled { get; }

    public bool IsHardcore { get; }

    public bool IsSupported { get; }

    /// <summary>
    /// The RetroAchievements username that the emulator is configured to log in as, or null when
    /// the username cannot be determined.
    /// </summary>
    public string CurrentUsername { get; }

    /// <summary>
    /// The RetroAchievements session token that the emulator is configured with, or null when it
    /// cannot be read. Treat this as a secret; avoid logging or persisting its value.
    /// </summary>
    public string CurrentToken { get; }

    /// <summary>
    /// Only support is required; enabled, hardcore and the credentials default to off or unknown.
    /// </summary>
    public RetroAchievementSupportResponse(bool isSupported, bool isEnabled = false, bool isHardcore = false, string username = null, string token = null)
    {
        IsSupported = isSupported;
        IsEnabled = isEnabled;
        IsHardcore = isHardcore;
        CurrentUsername = username;
        CurrentToken = token;
    }
}
