/*
 * Gives library-wide access to data. Games, emulators, platforms, playlists and platform
 * categories each come with Get all, lookup, Add new and TryRemove members. Lookups have nullable
 * return types, so callers must handle null.
 */
using System;
using System.Collections.Generic;

namespace Unbroken.ValtaLor.Plugins.Data;

public interface IDataManager
{
    IGame[] GetAllGames();
    IGame? GetGameById(string id);
    IGame AddNewGame(string title);
    bool TryRemoveGame(IGame game);
    IEmulator[] GetAllEmulators();

    IParent[] GetAllParents();
    
    IEmulator? GetEmulatorById(string id);
    IEmulator AddNewEmulator();
    bool TryRemoveEmulator(IEmulator emulator);
    IPlatform[] GetAllPlatforms();
    IPlatform? GetPlatformByName(string name);
    IPlatform AddNewPlatform(string name);
    bool TryRemovePlatform(IPlatform platform);
    IPlaylist[] GetAllPlaylists();
    IPlaylist? GetPlaylistById(string id);
    IPlaylist AddNewPlaylist(string name);
    bool TryRemovePlaylist(IPlaylist playlist);
    IPlatformCategory[] GetAllPlatformCategories();
    IPlatformCategory? GetPlatformCategoryByName(string name);
    IPlatformCategory AddNewPlatformCategory(string name);
    bool TryRemovePlatformCategory(IPlatformCategory platformCategory);
    void ForceReload();

    /// <summary>
    /// Any use compiles with an obsolete warning. The attribute says ForceReload discards unsaved
    /// changes, so call Save first when edits must survive.
    /// </summary>
    [Obsolete("This method does nothing. Remove the call. ForceReload explicitly reloads XML and discards unsaved changes.")]
    void ReloadIfNeeded();
    /// <summary>
    /// wait defaults to false, so a bare Save() is the same as Save(false).
    /// </summary>
    void Save(bool wait = false);
    /// <summary>
    /// The edits arrive as an Action delegate, so the manager decides when they run.
    /// </summary>
    void BackgroundReloadSave(Action changes);
    IList<IPlatform> GetRootPlatformsCategoriesPlaylists();
    IList<IGameController> GetGameControllers();
    /// <summary>
    /// associatedPlatforms is a params array, so callers may pass no platform names, one, or
    /// several, written inline.
    /// </summary>
    string AddGameController(string controllerName, string controllerCategory, params string[] associatedPlatforms);
}
