/*
 * Values to write into an emulator's RetroAchievements setup: the application path, username and
 * token, plus two optional flags.
 */
namespace Unbroken.ValtaLor.Plugins;

public class InjectRetroAchievementsCredentialsArgs
{
    public string EmulatorApplicationPath { get; }

    public bool? IsEnabled { get; }

    public bool? HardcoreEnabled { get; }

    public string Username { get; }

    public string Token { get; }

    /// <summary>
    /// enable and hardcore stay null unless passed, which lets a receiver tell an omitted flag from
    /// an explicit false.
    /// </summary>
    public InjectRetroAchievementsCredentialsArgs(string appPath, string username, string token, bool? enable = null, bool? hardcore = null)
    {
        EmulatorApplicationPath = appPath;
        Username = username;
        Token = token;
        IsEnabled = enable;
        HardcoreEnabled = hardcore;
    }
}
