using Unbroken.ValtaLor.Plugins.Capabilities.Configuration;
using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// Represents a request to prepare an emulator, the game, and the additional application being launched.
/// </summary>
/// <param name="emulator">The relevant emulator.</param>
/// <param name="game">The game being launched.</param>
/// <param name="commandLine">The command line used for launching the game.</param>
/// <param name="application">The additional application being launched with the game, if applicable.</param>
/// <param name="retroAchievementsCredentials">The optional RetroAchievements credentials.</param>
/// <param name="emulatorSettings">
/// A <see cref="IPluginConfigurationValues"/> instance containing settings for the emulator plugin.
/// </param>
/// <exception cref="ArgumentNullException"><paramref name="emulator"/> or <paramref name="game"/> is <see langword="null"/>.</exception>
public sealed class EmulatorLaunchPreparationRequest(
    IEmulator emulator,
    IGame game,
    string commandLine,
    IAdditionalApplication? application,
    EmulatorRetroAchievementsCredentials? retroAchievementsCredentials,
    IPluginConfigurationValues emulatorSettings)
{
    /// <summary>
    /// Gets the additional application launched with <see cref="GameBeingLaunched"/> or <see langword="null"/>.
    /// </summary>
    public IAdditionalApplication? AppBeingLaunched { get; } = application;

    /// <summary>
    /// Gets the command line used for launching <see cref="GameBeingLaunched"/> with
    /// <see cref="EmulatorBeingLaunched"/>.
    /// </summary>
    public string CurrentCommandLine { get; } = commandLine ?? throw new ArgumentNullException(nameof(commandLine));

    /// <summary>
    /// Gets the <see cref="IPluginConfigurationValues"/> containing user settings for the emulator.
    /// </summary>
    public IPluginConfigurationValues EmulatorSettings { get; } = emulatorSettings;

    /// <summary>
    /// Gets the emulator being launched.
    /// </summary>
    public IEmulator EmulatorBeingLaunched { get; } = emulator ?? throw new ArgumentNullException(nameof(emulator));

    /// <summary>
    /// Gets the game being launched with <see cref="AppBeingLaunched"/> and <see cref="EmulatorBeingLaunched"/>.
    /// </summary>
    public IGame GameBeingLaunched { get; } = game ?? throw new ArgumentNullException(nameof(game));

    /// <summary>
    /// Gets the RetroAchievements credentials.
    /// </summary>
    public EmulatorRetroAchievementsCredentials? RetroAchievementCredentials { get; } = retroAchievementsCredentials;
}
