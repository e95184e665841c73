/*
 * Holds the whole library in memory and moves it to and from XML. ForceReload clears every
 * collection and rebuilds it in dependency order: games first, then their child records attached
 * by GameId, emulators and their platform settings, platforms, playlists with their entries and
 * filters, and finally the flat lists. SaveNow walks the same graph the other way, writing each
 * record type to its own file. Both run under one lock, and BackgroundReloadSave holds it across
 * reload, caller changes and save so they happen as one unit. The other members serve the core and
 * plug-ins with lookups, add and remove operations, and the Parent-record queries PlatformCategory
 * and Playlist use.
 */
using System.Data;
using System.Xml;
using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.Plugins;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.Windows.Data;

namespace Unbroken.ValtaLor.Windows;

/// <summary>
/// The library: every record in memory, loaded from and saved to one XML file per record type
/// (named after it, e.g. Game.xml) in the data folder. A missing file is an empty table.
/// </summary>
public class DataManager : DataManagerBase, IDataManager
{
    /// <summary>
    /// What the actions that only the desktop app can carry out return (README).
    /// </summary>
    internal const string NeedsDesktopApp = "This needs the ValtaLor desktop app.";

    /// <summary>
    /// Guards every load and save. C# locks are reentrant, so BackgroundReloadSave can hold it
    /// while ForceReload and SaveNow take it again on the same thread.
    /// </summary>
    private readonly object locker = new object();

    public DataManager(string dataFolder)
    {
        DataFolder = dataFolder;
    }

    public string DataFolder { get; }

    public override GameDictionary Games { get; } = new GameDictionary();
    /// <summary>
    /// Platform names are the keys and compare case-insensitively, so "NES" and "nes" are one
    /// platform. Game ids (GameDictionary's default comparer) and emulator ids compare
    /// case-sensitively.
    /// </summary>
    public Dictionary<string, Platform> Platforms { get; } = new Dictionary<string, Platform>(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Emulator> Emulators { get; } = new Dictionary<string, Emulator>();
    public List<Playlist> Playlists { get; } = new List<Playlist>();
    public List<PlatformCategory> PlatformCategories { get; } = new List<PlatformCategory>();
    public List<Parent> Parents { get; } = new List<Parent>();
    public List<GameController> GameControllers { get; } = new List<GameController>();
    public List<PlatformFolder> PlatformFolders { get; } = new List<PlatformFolder>();

    /// <summary>
    /// The program's one data manager, loaded from &lt;root&gt;/Data, set where the
    /// core and the plug-ins reach it.
    /// </summary>
    public static DataManager Start(string rootFolder)
    {
        // The library is loaded before the manager is published, so Root, Instance and
        // PluginHelper never hand out an unfilled manager from this call.
        var manager = new DataManager(Path.Combine(rootFolder, "Data"));
        manager.ForceReload();
        // All three holders get the same instance; a later Start replaces it in each.
        Root.DataManager = manager;
        Instance = manager;
        PluginHelper.DataManager = manager;
        return manager;
    }

    /// <summary>
    /// Rereads every file, dropping unsaved changes. Child records whose owner is missing are
    /// dropped too.
    /// </summary>
    public void ForceReload()
    {
        lock (locker)
        {
            // Everything in memory is discarded first, including changes never saved.
            Games.Clear();
            Platforms.Clear();
            Emulators.Clear();
            Playlists.Clear();
            PlatformCategories.Clear();
            Parents.Clear();
            GameControllers.Clear();
            PlatformFolders.Clear();

            // Games must load first because Attach looks owners up in Games. When two records
            // share an Id, the later one read replaces the earlier.
            foreach (var game in Read<Game>())
            {
                Games[game.Id] = game;
            }

            // Child records with no GameId, or whose game was not loaded, are skipped. They are
            // then missing from memory, so the next save writes files without them.
            Attach<AdditionalApplication>(a => a.GameId, (g, a) => g.AdditionalApplications.Add(a));
            Attach<CustomField>(f => f.GameId, (g, f) => g.CustomFields.Add(f));
            Attach<Mount>(m => m.GameId, (g, m) => g.Mounts.Add(m));
            Attach<AlternateName>(n => n.GameId, (g, n) => g.AlternateNames.Add(n));
            Attach<GameControllerSupport>(s => s.GameId, (g, s) => g.ControllerSupport.Add(s));

            foreach (var emulator in Read<Emulator>())
            {
                Emulators[emulator.Id] = emulator;
            }

            foreach (var emulatorPlatform in Read<EmulatorPlatform>())
            {
                // Settings that name an unknown emulator id are dropped the same way.
                GetEmulator(emulatorPlatform.EmulatorId)?.Platforms.Add(emulatorPlatform);
            }

            foreach (var platform in Read<Platform>())
            {
                // Because the key is the name, two platform records whose names differ only by
                // case collapse into the last one read.
                Platforms[platform.Name] = platform;
            }

            Playlists.AddRange(Read<Playlist>());
            foreach (var playlistGame in Read<PlaylistGame>())
            {
                // Playlists must be read before their entries and filters. An entry whose
                // PlaylistId matches no playlist is dropped, and when ids repeat the first
                // playlist takes it.
                Playlists.FirstOrDefault(p => p.PlaylistId == playlistGame.PlaylistId)?.Games.Add(playlistGame);
            }

            foreach (var filter in Read<PlaylistFilter>())
            {
                Playlists.FirstOrDefault(p => p.PlaylistId == filter.PlaylistId)?.Filters.Add(filter);
            }

            // These four types have no owner and are loaded as they are, with no check against the
            // records they name.
            PlatformCategories.AddRange(Read<PlatformCategory>());
            Parents.AddRange(Read<Parent>());
            GameControllers.AddRange(Read<GameController>());
            PlatformFolders.AddRange(Read<PlatformFolder>());
        }
    }

    [Obsolete("This method does nothing. Remove the call. ForceReload explicitly reloads XML and discards unsaved changes.")]
    public void ReloadIfNeeded()
    {
    }

    /// <summary>
    /// Without wait, the files are written on a worker thread and the call returns at once.
    /// </summary>
    public void Save(bool wait = false)
    {
        // With wait, the save runs on the caller's thread and any exception reaches the caller.
        // Otherwise the task is not kept, so its outcome is not reported here.
        if (wait)
        {
            SaveNow();
        }
        else
        {
            Task.Run(SaveNow);
        }
    }

    /// <summary>
    /// On a worker thread: rereads the files, applies the changes and saves.
    /// </summary>
    public void BackgroundReloadSave(Action changes)
    {
        // The reload replaces every record object before changes runs. changes must therefore work
        // on the freshly read collections; objects fetched earlier are no longer in the library
        // and edits to them are not saved.
        Task.Run(() =>
        {
            lock (locker)
            {
                ForceReload();
                changes();
                SaveNow();
            }
        });
    }

    private void SaveNow()
    {
        lock (locker)
        {
            // Games and playlists are copied once so each parent table and its child tables are
            // built from the same set of records.
            var games = Games.Values.ToList();
            var playlists = Playlists.ToList();
            // Every record type's file is rewritten on each save, even when nothing in it changed.
            Write(Game.CreateTable(), games);
            Write(AdditionalApplication.CreateTable(), games.SelectMany(g => g.AdditionalApplications));
            Write(CustomField.CreateTable(), games.SelectMany(g => g.CustomFields));
            Write(Mount.CreateTable(), games.SelectMany(g => g.Mounts));
            Write(AlternateName.CreateTable(), games.SelectMany(g => g.AlternateNames));
            Write(GameControllerSupport.CreateTable(), games.SelectMany(g => g.ControllerSupport));
            Write(Emulator.CreateTable(), Emulators.Values);
            Write(EmulatorPlatform.CreateTable(), Emulators.Values.SelectMany(e => e.Platforms));
            Write(Platform.CreateTable(), Platforms.Values);
            Write(Playlist.CreateTable(), playlists);
            Write(PlaylistGame.CreateTable(), playlists.SelectMany(p => p.Games));
            Write(PlaylistFilter.CreateTable(), playlists.SelectMany(p => p.Filters));
            Write(PlatformCategory.CreateTable(), PlatformCategories);
            Write(Parent.CreateTable(), Parents);
            Write(GameController.CreateTable(), GameControllers);
            Write(PlatformFolder.CreateTable(), PlatformFolders);
        }
    }

    private void Write(DataTable table, IEnumerable<DataItem> items)
    {
        // items is copied to a list first, so the sequence is enumerated once. Each record then
        // adds its own row to the table through AddToTable.
        foreach (var item in items.ToList())
        {
            item.AddToTable(table);
        }

        // Creates the data folder on the first save. Read looks for <class name>.xml, so a table's
        // name must equal its record class name for saved records to load again.
        Directory.CreateDirectory(DataFolder);
        table.WriteXml(Path.Combine(DataFolder, table.TableName + ".xml"));
    }

    private IEnumerable<T> Read<T>() where T : DataItem, new()
    {
        // Runs lazily: the file is opened only when the caller enumerates, and the reader is
        // disposed when enumeration ends or stops early. A missing file yields no records.
        var path = Path.Combine(DataFolder, typeof(T).Name + ".xml");
        if (!File.Exists(path))
        {
            yield break;
        }

        using var reader = XmlReader.Create(path);
        while (reader.Read())
        {
            // Every element named after the class, at any depth, becomes one record.
            // LoadFromReader reads its content from the reader's current position.
            if (reader.NodeType == XmlNodeType.Element && reader.Name == typeof(T).Name)
            {
                var item = new T();
                item.LoadFromReader(reader);
                yield return item;
            }
        }
    }

    private void Attach<T>(Func<T, string> getGameId, Action<Game, T> add) where T : DataItem, new()
    {
        foreach (var item in Read<T>())
        {
            // The pattern skips a null GameId before the lookup, because Dictionary lookups throw
            // on a null key.
            if (getGameId(item) is { } gameId && Games.TryGetValue(gameId, out var game))
            {
                add(game, item);
            }
        }
    }

    public IGame[] GetAllGames() => Games.Values.ToArray<IGame>();

    /// <summary>
    /// The null check is there because Dictionary lookups throw on a null key; GetEmulator and
    /// GetPlatform guard the same way.
    /// </summary>
    public IGame? GetGameById(string id) => id is not null && Games.TryGetValue(id, out var game) ? game : null;

    public IGame AddNewGame(string title)
    {
        // The game is added only in memory and reaches disk on the next Save, as with every Add
        // method here.
        var game = new Game { Title = title, DateAdded = DateTime.Now, DateModified = DateTime.Now };
        Games[game.Id] = game;
        return game;
    }

    /// <summary>
    /// Its attached records, such as AdditionalApplications, are saved only through the game, so
    /// they leave with it.
    /// </summary>
    public bool TryRemoveGame(IGame game) => game?.Id is not null && Games.Remove(game.Id);

    public IParent[] GetAllParents() => Parents.ToArray();

    public IEmulator[] GetAllEmulators() => Emulators.Values.ToArray<IEmulator>();

    public IEmulator? GetEmulatorById(string id) => GetEmulator(id);

    private Emulator? GetEmulator(string id) => id is not null && Emulators.TryGetValue(id, out var emulator) ? emulator : null;

    public IEmulator AddNewEmulator()
    {
        var emulator = new Emulator();
        Emulators[emulator.Id] = emulator;
        return emulator;
    }

    public bool TryRemoveEmulator(IEmulator emulator) => emulator?.Id is not null && Emulators.Remove(emulator.Id);

    public IPlatform[] GetAllPlatforms() => Platforms.Values.ToArray<IPlatform>();

    public Platform? GetPlatform(string name) => name is not null && Platforms.TryGetValue(name, out var platform) ? platform : null;

    public IPlatform? GetPlatformByName(string name) => GetPlatform(name);

    /// <summary>
    /// A platform of that name already in the library is returned as it is.
    /// </summary>
    public IPlatform AddNewPlatform(string name)
    {
        // TryAdd leaves an existing entry untouched and matches case-insensitively:
        // AddNewPlatform("nes") after "NES" returns the NES record, whose Name stays "NES".
        Platforms.TryAdd(name, new Platform { Name = name });
        return Platforms[name];
    }

    public bool TryRemovePlatform(IPlatform platform) => platform?.Name is not null && Platforms.Remove(platform.Name);

    public IPlaylist[] GetAllPlaylists() => Playlists.ToArray();

    /// <summary>
    /// The id match is exact and case-sensitive, and the first playlist found wins.
    /// </summary>
    public IPlaylist? GetPlaylistById(string id) => Playlists.FirstOrDefault(p => p.PlaylistId == id);

    public IPlaylist AddNewPlaylist(string name)
    {
        var playlist = new Playlist { Name = name };
        Playlists.Add(playlist);
        return playlist;
    }

    public bool TryRemovePlaylist(IPlaylist playlist) => playlist is Playlist record && Playlists.Remove(record);

    public IPlatformCategory[] GetAllPlatformCategories() => PlatformCategories.ToArray();

    /// <summary>
    /// The name match is exact and case-sensitive; when names repeat, the first category wins.
    /// </summary>
    public IPlatformCategory? GetPlatformCategoryByName(string name) => PlatformCategories.FirstOrDefault(c => c.Name == name);

    public IPlatformCategory AddNewPlatformCategory(string name)
    {
        var category = new PlatformCategory { Name = name };
        PlatformCategories.Add(category);
        return category;
    }

    public bool TryRemovePlatformCategory(IPlatformCategory platformCategory)
        => platformCategory is PlatformCategory record && PlatformCategories.Remove(record);

    /// <summary>
    /// The platforms that no Parent record places under anything.
    /// </summary>
    public IList<IPlatform> GetRootPlatformsCategoriesPlaylists()
        => Platforms.Values.Where(p => !Parents.Any(r => r.PlatformName == p.Name)).ToList<IPlatform>();

    public IList<IGameController> GetGameControllers() => GameControllers.ToList<IGameController>();

    /// <summary>
    /// Returns the id of the controller with this name and category, adding it when the library
    /// has none; the associated platforms are joined with ';'.
    /// </summary>
    public string AddGameController(string controllerName, string controllerCategory, params string[] associatedPlatforms)
    {
        // Both name and category must match exactly. An existing controller keeps its own
        // AssociatedPlatforms, and the ones passed here are ignored.
        var controller = GameControllers.FirstOrDefault(c => c.Name == controllerName && c.Category == controllerCategory);
        if (controller is null)
        {
            controller = new GameController
            {
                Name = controllerName,
                Category = controllerCategory,
                AssociatedPlatforms = string.Join(";", associatedPlatforms ?? Array.Empty<string>())
            };
            GameControllers.Add(controller);
        }

        return controller.Id;
    }

    /// <summary>
    /// Whether an emulator other than those titled emulatorTitle is already the default for the
    /// platform.
    /// </summary>
    public bool GetDefaultEmulatorExistsForPlatform(string emulatorTitle, string platform)
    {
        // Titles compare exactly and platform names case-insensitively. E.g. with emulator A
        // default for "SNES" and emulator B not, asking with B's title and "snes" gives true,
        // while asking with A's title gives false.
        return Emulators.Values.Any(e => e.Title != emulatorTitle
            && e.Platforms.Any(p => p.IsDefault && string.Equals(p.Platform, platform, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// The command line of the emulator's settings for the platform; empty when there are none.
    /// </summary>
    internal string GetEmulatorPlatformCommandLine(string emulatorId, string? platform)
    {
        // The first settings entry for the platform wins. A null platform matches only entries
        // whose Platform is null.
        return GetEmulator(emulatorId)?.Platforms
            .FirstOrDefault(p => string.Equals(p.Platform, platform, StringComparison.OrdinalIgnoreCase))?.CommandLine ?? string.Empty;
    }

    /// <summary>
    /// The platforms named by the Parent records that match.
    /// </summary>
    internal IList<IPlatform> GetChildren(Func<Parent, bool> isChild)
    {
        // Parent records naming an unknown platform are left out by OfType, and the result follows
        // the order of the Parents list.
        return Parents.Where(isChild).Select(p => GetPlatform(p.PlatformName)).OfType<IPlatform>().ToList();
    }

    internal static IGame[] FilterGames(IEnumerable<IGame> games, bool includeHidden, bool includeBroken, bool excludeGamesMissingVideos,
        bool excludeGamesMissingBoxFrontImage, bool excludeGamesMissingScreenshotImage, bool excludeGamesMissingClearLogoImage,
        bool excludeGamesMissingBackgroundImage)
    {
        // Distinct drops a game reached twice. A game passes only if every enabled flag accepts
        // it; e.g. includeHidden false with excludeGamesMissingVideos true removes hidden games
        // and games whose GetVideoPath is blank.
        return games.Distinct().Where(g => (includeHidden || !g.Hide) && (includeBroken || !g.Broken)
            && !(excludeGamesMissingVideos && string.IsNullOrWhiteSpace(g.GetVideoPath()))
            && !(excludeGamesMissingBoxFrontImage && string.IsNullOrWhiteSpace(g.FrontImagePath))
            && !(excludeGamesMissingScreenshotImage && string.IsNullOrWhiteSpace(g.ScreenshotImagePath))
            && !(excludeGamesMissingClearLogoImage && string.IsNullOrWhiteSpace(g.ClearLogoImagePath))
            && !(excludeGamesMissingBackgroundImage && string.IsNullOrWhiteSpace(g.BackgroundImagePath)))
            .ToArray();
    }
}

/// <summary>
/// The library's games by id, also seen by the core as GameBase records.
/// </summary>
public class GameDictionary : Dictionary<string, Game>, IReadOnlyDictionary<string, GameBase>
{
    /// <summary>
    /// These explicit implementations hand the core the same Game instances typed as GameBase.
    /// </summary>
    GameBase IReadOnlyDictionary<string, GameBase>.this[string key] => this[key];

    IEnumerable<string> IReadOnlyDictionary<string, GameBase>.Keys => Keys;

    IEnumerable<GameBase> IReadOnlyDictionary<string, GameBase>.Values => Values;

    bool IReadOnlyDictionary<string, GameBase>.TryGetValue(string key, out GameBase value)
    {
        var found = TryGetValue(key, out var game);
        // On a miss the out value is null despite its non-null type, as with
        // Dictionary.TryGetValue, so callers must check the result first.
        value = game!;
        return found;
    }

    IEnumerator<KeyValuePair<string, GameBase>> IEnumerable<KeyValuePair<string, GameBase>>.GetEnumerator()
    {
        // Each pair is built with a second lookup per key.
        return Keys.Select(key => new KeyValuePair<string, GameBase>(key, this[key])).GetEnumerator();
    }
}
