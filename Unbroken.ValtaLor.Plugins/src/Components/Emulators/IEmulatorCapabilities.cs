using System.Collections.Generic;

namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// Supplies the BIOS files an emulator needs for a platform.
/// </summary>
public interface IEmulatorBiosCapability
{
    /// <summary>
    /// The command line is passed too, so the required files can depend on the launch arguments.
    /// </summary>
    IEnumerable<EmulatorBiosRequirement> GetBiosFilesForPlatform(
        string emulatorApplicationPath,
        string platform,
        string commandLine);
}

/// <summary>
/// Normalizes a command line for an emulator executable.
/// </summary>
public interface IEmulatorCommandLineNormalizationCapability
{
    string NormalizeCommandLineForExecutable(string commandLine, string applicationPath);
}

/// <summary>
/// Supplies the cores of a multi-core emulator.
/// </summary>
public interface IEmulatorCoreCapability
{
    /// <summary>
    /// The same two signatures as the obsolete IEmulatorWithCores, which points here.
    /// </summary>
    string[] GetAllAvailableCores(string emulatorFilePath);

    string[] GetSuggestedCores(string emulatorFilePath, string platform);
}

/// <summary>
/// Supplies and runs emulator import actions.
/// </summary>
public interface IEmulatorImportActionCapability
{
    IEnumerable<EmulatorImportAction> GetImportActions();

    /// <summary>
    /// Reports its outcome as a PluginResponse.
    /// </summary>
    PluginResponse FireEmulatorImportAction(EmulatorImportActionRequest request);
}

/// <summary>
/// Supplies installable emulator versions and installs them.
/// </summary>
public interface IEmulatorInstallationCapability
{
    IEnumerable<EmulatorRelease> GetInstallableVersions();

    EmulatorInstallResult InstallEmulator(EmulatorInstallRequest request);
}

/// <summary>
/// Prepares an emulator before a game is launched.
/// </summary>
public interface IEmulatorLaunchPreparationCapability
{
    /// <summary>
    /// Synchronous; it runs before the game is launched.
    /// </summary>
    EmulatorLaunchPreparationResult PrepareEmulatorForLaunch(EmulatorLaunchPreparationRequest request);
}

/// <summary>
/// RetroAchievements support of an emulator.
/// </summary>
public interface IEmulatorRetroAchievementsCapability
{
    EmulatorRetroAchievementsSupport SupportsRetroAchievements(string emulatorApplicationPath);

    /// <summary>
    /// Reports its outcome as a PluginResponse, like the import action.
    /// </summary>
    PluginResponse InjectRetroAchievementsCredentials(EmulatorRetroAchievementsCredentialsRequest request);
}

/// <summary>
/// Checks for and applies emulator updates.
/// </summary>
public interface IEmulatorUpdateCapability
{
    EmulatorUpdateCheckResult CheckForUpdate(EmulatorUpdateCheckRequest request);

    /// <summary>
    /// Reuses the install request and result types, so applying an update follows the install
    /// contract.
    /// </summary>
    EmulatorInstallResult ApplyUpdate(EmulatorInstallRequest request);
}

/// <summary>
/// Reports the installed version of an emulator.
/// </summary>
public interface IEmulatorVersionCapability
{
    /// <summary>
    /// Takes the application path, the same input used to check RetroAchievements support.
    /// </summary>
    EmulatorInstalledVersion GetInstalledVersion(string applicationPath);
}
