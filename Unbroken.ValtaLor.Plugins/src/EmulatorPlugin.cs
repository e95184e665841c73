using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unbroken.ValtaLor.Plugins.Compatibility;
using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins;

/// <summary>Schema version 1 emulator compatibility abstraction.</summary>
[Obsolete(
    "EmulatorPlugin is the schema version 1 compatibility base. Schema version 2 emulator " +
    "integrations should implement IEmulatorIntegration and only the optional capability " +
    "interfaces they support.")]
public abstract class EmulatorPlugin
{
    public abstract string EmulatorName { get; }

    public abstract IEnumerable<IEmulator> GetApplicableEmulators(IEnumerable<IEmulator> emulators);

    public abstract string GetCurrentVersion(string applicationPath);

    public abstract IEnumerable<EmulatorControllerVersion> GetInstallableVersions();

    public abstract EmulatorInstallResponse InstallEmulator(InstallEmulatorArgs args);

    public abstract EmulatorSupportResponse IsPlatformSupported(string platform);

    /// <summary>
    /// By default save adding is reported as unsupported: the response has WasSuccess false and
    /// carries this message.
    /// </summary>
    public virtual AddSaveResponse AddSaveFile(AddSaveArgs args)
    {
        return new AddSaveResponse("This feature is currently not supported by this emulator plugin!");
    }

    /// <summary>
    /// The default reports success without doing anything, so callers need no capability check
    /// first.
    /// </summary>
    public virtual PluginResponse FireEmulatorImportAction(ImportActionArgs args)
    {
        return new PluginResponse(true);
    }

    public virtual IEnumerable<EmulatorBiosFile> GetBiosFilesForPlatform(string platform)
    {
        return Array.Empty<EmulatorBiosFile>();
    }

    public virtual IEnumerable<EmulatorBiosFile> GetBiosFilesForPlatform(string emulatorApplicationPath, string platform, string commandLine)
    {
        return Array.Empty<EmulatorBiosFile>();
    }

    public virtual IEnumerable<EmulatorImportAction> GetImportActions()
    {
        return Array.Empty<EmulatorImportAction>();
    }

    /// <summary>
    /// Returns a new empty dictionary on each call, so callers can treat it as writable without
    /// affecting other calls.
    /// </summary>
    public virtual IReadOnlyDictionary<int, string> GetPotentialSaveSlots()
    {
        return new Dictionary<int, string>();
    }

    public virtual GetSavesResponse GetSaves(GetSavesArgs args)
    {
        return new GetSavesResponse("This feature is not supported by this emulator plugin");
    }

    public virtual PluginResponse InjectRetroAchievementsCredentials(InjectRetroAchievementsCredentialsArgs args)
    {
        return new PluginResponse(false, "Functionality not currently supported!");
    }

    /// <summary>
    /// A null emulator becomes a null path, which the overload below reports as "update available".
    /// </summary>
    public virtual bool IsUpdateAvailable(IEmulator emulator, out EmulatorControllerVersion version)
    {
        return IsUpdateAvailable(emulator?.ApplicationPath, out version);
    }

    public virtual bool IsUpdateAvailable(string emulatorAppPath, out EmulatorControllerVersion version)
    {
        // The first installable version is taken as the offered update, so GetInstallableVersions
        // should list the newest first. A null or empty list leaves version null.
        var installableVersions = GetInstallableVersions();
        version = installableVersions == null ? null : installableVersions.FirstOrDefault();

        // With no known install path, an update is always reported as available.
        if (string.IsNullOrWhiteSpace(emulatorAppPath))
        {
            return true;
        }

        // A verified version from the update scope wins over the plugin's own GetCurrentVersion
        // probe.
        var installedVersion = EmulatorUpdateScope.TryGetInstalledVersion(this, emulatorAppPath, out var verified)
            ? verified
            : GetCurrentVersion(emulatorAppPath);
        if (installedVersion != null)
        {
            // Labels are compared without regard to case, for example "1.2A" equals "1.2a". With
            // no offered version, any known installed version counts as outdated.
            return !installedVersion.Equals(version?.Label ?? string.Empty, StringComparison.InvariantCultureIgnoreCase);
        }

        // An unknown installed version is treated as needing an update.
        return true;
    }

    public virtual PrepareForLaunchResponse PrepareEmulatorForLaunch(PrepareForLaunchArgs args)
    {
        return new PrepareForLaunchResponse(true);
    }

    public virtual PluginResponse RemoveSave(GameSaveBase save)
    {
        try
        {
            // A null save or an empty path counts as success and deletes nothing.
            if (!string.IsNullOrEmpty(save?.FileLocation))
            {
                File.Delete(save.FileLocation);
            }
            return new PluginResponse(true);
        }
        catch
        {
            return new PluginResponse(false, "Failed to delete save file!");
        }
    }

    /// <summary>
    /// Returns whether the discovered save is the primary save file for the game currently being
    /// run by the emulator. Plugins that rotate save slots can override this to compare the save's
    /// path against the currently-active slot.
    /// </summary>
    /// <param name="save">The save being evaluated.</param>
    /// <param name="emulatorApplicationPath">The emulator executable path (the IEmulator's ApplicationPath).</param>
    /// <returns>
    /// True if the save is the current save; false otherwise. The default returns true.
    /// </returns>
    public virtual bool IsSaveActive(GameSaveBase save, string emulatorApplicationPath)
    {
        return true;
    }

    /// <summary>
    /// Provides save fingerprint support for plugins that manage emulator save slots.
    /// </summary>
    public virtual bool TryComputeSaveSignature(GameSaveBase save, string emulatorApplicationPath, out string signature)
    {
        signature = null;
        return false;
    }

    /// <summary>
    /// Copies an emulator save to a backup destination folder.
    /// </summary>
    public virtual bool TryBackupSave(GameSaveBase save, string emulatorApplicationPath, string destinationFolder, out string error)
    {
        error = null;
        return false;
    }

    /// <summary>
    /// Returns whether a discovered save is itself a save container.
    /// </summary>
    public virtual bool IsSaveContainer(GameSaveBase save)
    {
        return false;
    }

    /// <summary>
    /// Returns whether saves should be matched by their save group ID.
    /// </summary>
    public virtual bool UseSaveGroupIdForPersistedMatch(GameSaveBase save)
    {
        return false;
    }

    /// <summary>
    /// Normalizes command-line tokens detected for a game. The default returns the command line unchanged.
    /// </summary>
    public virtual string NormalizeCommandLineForExecutable(string commandLine, string applicationPath)
    {
        return commandLine;
    }

    /// <summary>
    /// Returns whether a file path is one of the plugin's companion files.
    /// </summary>
    public virtual bool IsSecondarySaveFile(string filePath)
    {
        return false;
    }

    /// <summary>
    /// Returns plugin-owned companion files that should be handled with a primary save.
    /// </summary>
    public virtual IReadOnlyList<string> GetCompanionSaveFiles(string primaryFilePath)
    {
        return Array.Empty<string>();
    }

    public virtual bool TryGetSaveGroupInfo(GameSaveBase save, string primaryFilePath, out string saveGroupId, out string saveGroupName)
    {
        saveGroupId = null;
        saveGroupName = null;
        return false;
    }

    public virtual bool SupportsSaveManagement()
    {
        return false;
    }

    public virtual RetroAchievementSupportResponse SupportsRetroAchievements(string emulatorApplicationPath)
    {
        return new RetroAchievementSupportResponse(false);
    }
}
