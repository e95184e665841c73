using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// Operates on an emulator's save game files.
/// </summary>
/// <remarks>
/// If a save game group encompasses multiple save game files, implementors are free to implement a method by applying the
/// method's logic to the group's primary file. This is the case even for methods that represent an action against a range of
/// files. For example, <see cref="RemoveSave(GameSaveBase)"/> may be used to remove one member of a save group as the means to
/// remove the entire group. The point of distinguishing primary from companion is to provide implementors the opportunity to
/// group files that do not exist beside one another in the filesystem.
/// </remarks>
public interface IEmulatorSaveCapability
{
    /// <summary>
    /// Whether the given save is active.
    /// </summary>
    /// <remarks>
    /// Active saves are used by ValtaLor and appear in regular save lists.
    /// Ignored saves are invisible to ValtaLor and are not returned by <see cref="GetSaves(EmulatorSaveDiscoveryRequest)"/>.
    /// </remarks>
    /// <param name="save">The save game file to check.</param>
    /// <param name="emulatorApplicationPath">The full path of the emulator software, in case that is necessary to determine whether the save is active.</param>
    /// <returns>Whether the given save is active.</returns>
    bool IsSaveActive(GameSaveBase save, string? emulatorApplicationPath) => true;

    /// <summary>
    /// Tries to compute a signature for a save, generally a cryptographic hash of some representative data.
    /// Saves with identical signatures are presumed to contain identical data.
    /// </summary>
    /// <param name="save">The save file to compute a signature for.</param>
    /// <param name="emulatorApplicationPath">The full path of the emulator software, in case that is necessary to compute the signature.</param>
    /// <param name="signature">The signature of <paramref name="save"/>.</param>
    /// <returns><c>true</c> if successful; otherwise, <c>false</c>.</returns>
    bool TryComputeSaveSignature(GameSaveBase save, string? emulatorApplicationPath, out string? signature)
    {
        // The default implementation computes no signature, so saves are not compared by signature
        // unless an implementor overrides this.
        signature = default;
        return false;
    }

    /// <summary>
    /// Tries to back up a save.
    /// </summary>
    /// <param name="save">The save to back up.</param>
    /// <param name="emulatorApplicationPath">The full path of the emulator software, in case that is necessary to back up the save.</param>
    /// <param name="destinationFolder">The full path of the destination folder.</param>
    /// <param name="error">An error message generated if the backup fails.</param>
    /// <returns><c>true</c> if successful; otherwise, <c>false</c>.</returns>
    bool TryBackupSave(GameSaveBase save, string? emulatorApplicationPath, string destinationFolder, out string? error)
    {
        // The default implementation fails without an error message, so callers must handle a
        // false result with a null error.
        error = default;
        return false;
    }

    /// <summary>
    /// <para>
    /// Adds an already existing save game file, generating metadata, to ValtaLor's metadata.
    /// Typically used to load <see cref="IGameFolderSave"/>s, which contain whole folders of files that may have several possible names,
    /// because ValtaLor would otherwise not find or load it.
    /// </para><para>
    /// For example, an emulator might write two save game files, a data file and a metadata file, both of which may have several possible
    /// names, some known and others not. The metadata file may contain the data file's name, but depending on the emulator's design,
    /// that information might still be insufficient to identify the data file reliably. As all of the files' names may vary from game to
    /// game and platform to platform, a <see cref="IGameFolderSave"/> may be necessary to hold these in ValtaLor.
    /// </para><para>
    /// Implementation details are free to vary with emulator and ValtaLor needs.
    /// </para>
    /// </summary>
    /// <param name="request">A new save file request.</param>
    /// <returns>An <see cref="EmulatorSaveAddResult"/> with the result of the addition.</returns>
    /// <exception cref="ArgumentNullException">If <paramref name="request"/> is <c>null</c>.</exception>
    /// <exception cref="ArgumentException">If <see cref="EmulatorSaveAddRequest.ImportMode"/> is not a defined <see cref="GameSaveImportMode"/>.</exception>
    /// <exception cref="InvalidOperationException">If the proposed copy does not behave as expected.</exception>
    EmulatorSaveAddResult AddSaveFile(EmulatorSaveAddRequest request);

    /// <summary>
    /// Removes a save file.
    /// </summary>
    /// <param name="save">The save file to remove.</param>
    /// <returns>A response indicating whether the save file was removed, with an error message if it could not be removed.</returns>
    PluginResponse RemoveSave(GameSaveBase save);

    /// <summary>
    /// Determines whether a save is a container for a group of files.
    /// A container that has these properties should home in an <see cref="IGameFolderSave"/> object:
    /// <list type="bullet">
    /// <item><description>It is an existing folder.</description></item>
    /// <item><description>It is distinguished and comprehensible to the emulator without reference to a file it contains.</description></item>
    /// <item><description>It makes up, contains, or is synonymous with a group of files that belong together.</description></item>
    /// <item><description>Its containment requirement cannot be unambiguously determined by ValtaLor with particular games, platforms,
    /// or defaults.</description></item>
    /// </list>
    /// </summary>
    /// <param name="save">The save to review.</param>
    /// <returns>Whether the given save is a container for a group of files.</returns>
    bool IsSaveContainer(GameSaveBase save) => false;

    /// <summary>
    /// Determines whether an intra-game save should be matched by this plugin-provided save's resolved <see cref="EmulatorSave.SaveGroupId"/>
    /// rather than the individual save game file.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This only affects the match between a ValtaLor-persisted intra-game save and a save group already loaded into the plugin. It does
    /// not search the filesystem for a related secondary file and does not itself produce a unified save group.
    /// </para><para>
    /// Use this when multiple plugin-provided metadata saves can refer to the same underlying save group. For example, metadata that
    /// stores logical save slots under one emulator data container can identify the active group by computing the resolved
    /// <see cref="EmulatorSave.SaveGroupId"/>. This also works when every plugin-provided save happens to be the selected primary file,
    /// while its companion files are unavailable or differ from what was used to resolve the active group.
    /// </para>
    /// </remarks>
    /// <param name="save">The save to review.</param>
    /// <returns><c>true</c> to match this persisted save through the resolved <see cref="EmulatorSave.SaveGroupId"/>; otherwise <c>false</c>.</returns>
    bool UseSaveGroupIdForPersistedMatch(GameSaveBase save) => false;

    /// <summary>
    /// Determines whether a local save-game file is commonly a secondary part of a larger related group, even though it is not the emulator's primary save file.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This is a hint for plugin implementations that already understand their own naming conventions. For example, a card image might
    /// legitimately be a second file paired with a primary data file in the same folder, and only the shared naming convention makes that
    /// pairing discoverable.
    /// </para><para>
    /// ValtaLor-wide save discovery treats every file directly in the resolved search folder as a candidate <see cref="EmulatorSave"/>.
    /// For an activity, every <see cref="EmulatorSaveContext.Activities"/> entry that has a <see cref="SaveLocation"/> is scanned, so the
    /// hook applies equally to activity saves. This means that when a plugin identifies a file as part of another file's save group, it must
    /// return <c>true</c> for these filenames here to prevent ValtaLor from redundantly listing them as separate non-companion saves.
    /// </para>
    /// </remarks>
    /// <param name="filePath">The full path of the local file being checked.</param>
    /// <returns><c>true</c> if the file commonly belongs to a larger save group as a secondary file; otherwise <c>false</c>.</returns>
    bool IsSecondarySaveFile(string filePath) => false;

    /// <summary>
    /// Returns the secondary files belonging to a primary save file, if any.
    /// </summary>
    /// <remarks>
    /// Implementations may apply whatever conventions their description allows, as long as the given primary file relates to whichever
    /// companions those conventions produce. Implementations are free to return secondary files with similar names, fixed extensions,
    /// or other predictable relationships. Returned paths should be full paths for any loose files that those conventions can actually
    /// produce. It is valid to return just the primary file, because ValtaLor will then only include that file in the save group.
    /// </remarks>
    /// <param name="primaryFilePath">The full path of the primary local file being checked.</param>
    /// <returns>The full paths of the secondary local files belonging to <paramref name="primaryFilePath"/>, if any.</returns>
    IReadOnlyList<string> GetCompanionSaveFiles(string primaryFilePath) => [];

    /// <summary>
    /// Tries to get user-friendly group information for a save discovered from its primary file.
    /// </summary>
    /// <remarks>
    /// ValtaLor calls this only for saves discovered from files. <paramref name="primaryFilePath"/> is the file associated with
    /// <paramref name="save"/> if it is a non-companion, or if <paramref name="save"/> is a companion, the file it is grouped with.
    /// If this method supplies both values and companion files have not been assigned, ValtaLor also registers this plugin's companion assigner.
    /// Add only the <see cref="EmulatorSave"/>s for whichever of those files should appear in ValtaLor, then supply ordered secondary
    /// files via that method. Outside its narrow save-group lifecycle, such saves are reconciled independently.
    ///
    /// Still return <c>true</c> when the file is only a member of a group because the naming convention found the primary. If that
    /// file should be kept as a standalone loose save, omit the companion files. Return <c>false</c> to leave grouping unspecified.
    ///
    /// ValtaLor checks the given file against discovered saves by comparing
    /// the available identities of each discovered save in the following order:
    /// <list type="number">
    /// <item><description><see cref="EmulatorSave.SaveGroupId"/>, if present.</description></item>
    /// <item><description><see cref="EmulatorSave.SaveFileAbsolute"/>, if present.</description></item>
    /// </list>
    /// The first supplied identity that equals a discovered save's corresponding identity determines that save's
    /// <see cref="EmulatorSave.SaveGroupId"/> and <see cref="EmulatorSave.SaveGroupName"/>. If no identity is available or no discovered
    /// save has the requested identity, the result is discarded. So, for example, if discovery reports only
    /// <see cref="EmulatorSave.SaveFileAbsolute"/>, a supplied <see cref="EmulatorSave.SaveGroupId"/> has no effect.
    /// </remarks>
    /// <param name="save">The save being associated with user-friendly group information.</param>
    /// <param name="primaryFilePath">The full path of the primary local file whose group information is being requested.</param>
    /// <param name="saveGroupId">The full path or other identifier of the primary local save file.</param>
    /// <param name="saveGroupName">The user-friendly name of the save group.</param>
    /// <returns><c>true</c> if the primary file conventionally belongs to a save group; otherwise <c>false</c> to leave grouping unspecified.</returns>
    bool TryGetSaveGroupInfo(GameSaveBase save, string primaryFilePath, out string? saveGroupId, out string? saveGroupName)
    {
        // Both outputs are null by default and the method returns false, which leaves grouping
        // unspecified.
        saveGroupId = null;
        saveGroupName = null;
        return false;
    }

    /// <summary>
    /// Gets save games that match the given parameters.
    /// </summary>
    /// <param name="request">Pertinent parameters.</param>
    /// <returns>An <see cref="EmulatorSaveDiscoveryResult"/> whose <see cref="EmulatorSaveDiscoveryResult.FoundSaves"/> are the
    /// matching save games, if any, or whose <see cref="PluginResponse.Message"/> indicates a failure.</returns>
    EmulatorSaveDiscoveryResult GetSaves(EmulatorSaveDiscoveryRequest request);

    /// <summary>
    /// A collection of emulator <c>slot number, user-friendly name</c> pairs.
    /// These pairs may not be found inside the emulator or be present in each instance of the emulator.
    /// This method returns all possible choices.
    /// </summary>
    IReadOnlyDictionary<int, string> GetPotentialSaveSlots();
}
