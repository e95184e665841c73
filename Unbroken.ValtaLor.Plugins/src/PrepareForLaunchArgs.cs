/*
 * Holds the inputs a plugin gets before a launch: the emulator, game, current command line,
 * optional additional application and optional RetroAchievements credentials.
 */
using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins;

/// <summary>
/// Represents a RetroAchievements username/token pair.
/// </summary>
public readonly struct RetroAchievementCredentials
{
    /// <summary>RetroAchievements session token. Treat as a secret; prefer in-memory use.</summary>
    public string Token { get; }

    /// <summary>RetroAchievements username for the authenticated user.</summary>
    public string Username { get; }

    /// <summary>
    /// Neither value is checked for null, so a credentials value can hold a missing username or
    /// token.
    /// </summary>
    public RetroAchievementCredentials(string username, string token)
    {
        Username = username;
        Token = token;
    }
}

public class PrepareForLaunchArgs
{
    public IAdditionalApplication AppBeingLaunched { get; }

    public string CurrentCommandLine { get; }

    public IEmulator EmulatorBeingLaunched { get;  }

    public IGame GameBeingLaunched { get; }

    /// <summary>
    /// This property has the same name as its struct type. It stays null unless credentials are
    /// passed, so a caller should test HasValue before reading Username or Token.
    /// </summary>
    public RetroAchievementCredentials? RetroAchievementCredentials { get; }

    /// <summary>
    /// The app and the credentials are optional and default to null. The emulator, game and command
    /// line are stored as given.
    /// </summary>
    public PrepareForLaunchArgs(IEmulator emulator, IGame game, string commandLine, IAdditionalApplication app = null, RetroAchievementCredentials? cheevoCredentials = null)
    {
        AppBeingLaunched = app;
        CurrentCommandLine = commandLine;
        EmulatorBeingLaunched = emulator;
        GameBeingLaunched = game;
        RetroAchievementCredentials = cheevoCredentials;
    }
}
