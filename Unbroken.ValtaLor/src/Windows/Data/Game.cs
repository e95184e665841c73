/*
 * A game record: its exported columns, its child-record lists and the IGame members built on them.
 * Child records are created through the AddNew methods, which stamp them with this game's Id. The
 * TryRemove methods remove them and accept only records of this class's own types. Members that
 * need the rest of the library, such as controllers and emulator command lines, go through
 * Root.DataManager and return empty or false when it is null. Several other members return null,
 * empty arrays or a fixed message instead of doing the work.
 */
using System.Collections.Concurrent;
using System.Drawing;
using Unbroken.ValtaLor.Data;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.SourceGenerators;

namespace Unbroken.ValtaLor.Windows.Data;

/// <summary>
/// A game of the library with its child records (additional applications, custom fields, mounts,
/// alternate names, controller support), which are saved apart and carry its Id. Image paths,
/// new media paths and the launch actions are left to the desktop app (README).
/// </summary>
[DataItem]
public partial class Game : GameBase, IGame
{
    /// <summary>
    /// A new game gets a fresh GUID as its Id, which the AddNew methods then copy into each child
    /// record.
    /// </summary>
    public Game()
    {
        Id = Guid.NewGuid().ToString();
    }

    [DataTableExport] public string CommandLine { get; set; } = string.Empty;
    [DataTableExport] public bool Completed { get; set; }
    [DataTableExport] public string ConfigurationCommandLine { get; set; } = string.Empty;
    [DataTableExport] public string ConfigurationPath { get; set; } = string.Empty;
    [DataTableExport] public DateTime DateAdded { get; set; }
    [DataTableExport] public DateTime DateModified { get; set; }
    [DataTableExport] public string Developer { get; set; } = string.Empty;
    [DataTableExport] public string DosBoxConfigurationPath { get; set; } = string.Empty;
    [DataTableExport("EmulatorID")] public string EmulatorId { get; set; } = string.Empty;
    [DataTableExport] public bool Favorite { get; set; }
    [DataTableExport] public DateTime? LastPlayedDate { get; set; }
    [DataTableExport] public string ManualPath { get; set; } = string.Empty;
    [DataTableExport] public string MusicPath { get; set; } = string.Empty;
    [DataTableExport] public string Notes { get; set; } = string.Empty;
    [DataTableExport] public string Publisher { get; set; } = string.Empty;
    [DataTableExport] public string Rating { get; set; } = string.Empty;
    [DataTableExport] public DateTime? ReleaseDate { get; set; }
    [DataTableExport] public int? ReleaseYear { get; set; }
    [DataTableExport] public string RootFolder { get; set; } = string.Empty;
    [DataTableExport] public bool ScummVmAspectCorrection { get; set; }
    [DataTableExport] public bool ScummVmFullscreen { get; set; }
    [DataTableExport] public string ScummVmGameDataFolderPath { get; set; } = string.Empty;
    [DataTableExport] public string ScummVmGameType { get; set; } = string.Empty;
    [DataTableExport] public bool ShowBack { get; set; }
    [DataTableExport] public string SortTitle { get; set; } = string.Empty;
    [DataTableExport] public string Source { get; set; } = string.Empty;
    [DataTableExport] public bool OverrideDefaultStartupScreenSettings { get; set; }
    [DataTableExport] public bool UseStartupScreen { get; set; }
    [DataTableExport] public bool HideAllNonExclusiveFullscreenWindows { get; set; }
    [DataTableExport] public int StartupLoadDelay { get; set; }
    [DataTableExport] public int StartupScreenPostLaunchDisplayTime { get; set; }
    [DataTableExport] public bool MonitorStartupShutdownWithProcess { get; set; }
    [DataTableExport] public bool HideMouseCursorInGame { get; set; }
    [DataTableExport] public bool DisableShutdownScreen { get; set; }
    [DataTableExport] public bool AggressiveWindowHiding { get; set; }
    [DataTableExport] public bool? Installed { get; set; }
    [DataTableExport] public float StarRatingFloat { get; set; }
    [DataTableExport] public float CommunityStarRating { get; set; }
    [DataTableExport] public int CommunityStarRatingTotalVotes { get; set; }
    [DataTableExport] public string Status { get; set; } = string.Empty;
    [DataTableExport] public int? ValtaLorDbId { get; set; }
    [DataTableExport] public int? WikipediaId { get; set; }
    [DataTableExport] public string WikipediaUrl { get; set; } = string.Empty;
    [DataTableExport] public bool UseDosBox { get; set; }
    [DataTableExport] public bool UseScummVm { get; set; }
    [DataTableExport] public string Version { get; set; } = string.Empty;
    [DataTableExport] public string Series { get; set; } = string.Empty;
    [DataTableExport] public string PlayMode { get; set; } = string.Empty;
    [DataTableExport] public int PlayCount { get; set; }
    [DataTableExport] public int PlayTime { get; set; }
    [DataTableExport] public bool Portable { get; set; }
    [DataTableExport] public string VideoPath { get; set; } = string.Empty;
    [DataTableExport] public string ThemeVideoPath { get; set; } = string.Empty;
    [DataTableExport] public bool Hide { get; set; }
    [DataTableExport] public bool Broken { get; set; }
    [DataTableExport] public string CloneOf { get; set; } = string.Empty;
    [DataTableExport] public string GenresString { get; set; } = string.Empty;
    [DataTableExport] public string ReleaseType { get; set; } = string.Empty;
    [DataTableExport] public int? MaxPlayers { get; set; }
    [DataTableExport] public string VideoUrl { get; set; } = string.Empty;
    [DataTableExport] public string Progress { get; set; } = string.Empty;

    /// <summary>
    /// These lists are get-only. Records added to them directly need GameId set by hand, whereas
    /// the AddNew methods set it for you.
    /// </summary>
    public List<AdditionalApplication> AdditionalApplications { get; } = new List<AdditionalApplication>();
    public List<CustomField> CustomFields { get; } = new List<CustomField>();
    public List<Mount> Mounts { get; } = new List<Mount>();
    public List<AlternateName> AlternateNames { get; } = new List<AlternateName>();
    public List<GameControllerSupport> ControllerSupport { get; } = new List<GameControllerSupport>();

    public Image RatingImage => null!;
    public string ScreenshotImagePath => null!;
    public string FrontImagePath => null!;
    public string MarqueeImagePath => null!;
    public string BackImagePath => null!;
    public string Box3DImagePath => null!;
    public string BackgroundImagePath => null!;
    public string Cart3DImagePath => null!;
    public string CartFrontImagePath => null!;
    public string CartBackImagePath => null!;
    public string ClearLogoImagePath => null!;
    public string PlatformClearLogoImagePath => null!;

    /// <summary>
    /// Both call GetBigBoxDetails, with and without the platform as the first part.
    /// </summary>
    public string DetailsWithPlatform => GetBigBoxDetails(true);
    public string DetailsWithoutPlatform => GetBigBoxDetails(false);

    /// <summary>
    /// Stored as StarRatingFloat, so both always agree.
    /// </summary>
    public int StarRating
    {
        // The cast truncates: a StarRatingFloat of 3.7 reads as 3, and setting 4 stores 4.0.
        get => (int)StarRatingFloat;
        set => StarRatingFloat = value;
    }

    /// <summary>
    /// A local rating above zero wins. Local 0 with community 4.2 gives 4.2; local 3 with community
    /// 4.2 gives 3.
    /// </summary>
    public float CommunityOrLocalStarRating => StarRatingFloat > 0 ? StarRatingFloat : CommunityStarRating;

    /// <summary>
    /// The multi-value fields are stored as one string each, values separated by ';'.
    /// </summary>
    public BlockingCollection<string> Genres => new BlockingCollection<string>(new ConcurrentQueue<string>(Split(GenresString)));
    /// <summary>
    /// Like Genres, these arrays are rebuilt from the stored string on every read, so changing a
    /// returned array leaves the field as it was.
    /// </summary>
    public string[] PlayModes => Split(PlayMode);
    public string[] Developers => Split(Developer);
    public string[] Publishers => Split(Publisher);
    public string[] SeriesValues => Split(Series);
    /// <summary>
    /// A blank or whitespace-only SortTitle falls back to Title.
    /// </summary>
    public string SortTitleOrTitle => string.IsNullOrWhiteSpace(SortTitle) ? Title : SortTitle;

    private static string[] Split(string value)
    {
        // Null reads as empty, and entries are trimmed with blank ones dropped. For example, "
        // Action; ;RPG;" gives Action and RPG, and an empty string gives an empty array.
        return (value ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Each GetAll method returns a copy of its list, and each AddNew method adds a record stamped
    /// with this game's Id. Each TryRemove returns false for another implementation of the
    /// interface or for a record not in the list.
    /// </summary>
    public IAdditionalApplication[] GetAllAdditionalApplications() => AdditionalApplications.ToArray();

    public IAdditionalApplication AddNewAdditionalApplication()
    {
        var application = new AdditionalApplication { GameId = Id };
        AdditionalApplications.Add(application);
        return application;
    }

    public bool TryRemoveAdditionalApplication(IAdditionalApplication additionalApplication)
        => additionalApplication is AdditionalApplication application && AdditionalApplications.Remove(application);

    public ICustomField[] GetAllCustomFields() => CustomFields.ToArray();

    public ICustomField AddNewCustomField()
    {
        var field = new CustomField { GameId = Id };
        CustomFields.Add(field);
        return field;
    }

    public bool TryRemoveCustomField(ICustomField customField) => customField is CustomField field && CustomFields.Remove(field);

    public IMount[] GetAllMounts() => Mounts.ToArray();

    public IMount AddNewMount()
    {
        var mount = new Mount { GameId = Id };
        Mounts.Add(mount);
        return mount;
    }

    public bool TryRemoveMount(IMount mount) => mount is Mount record && Mounts.Remove(record);

    public IAlternateName[] GetAllAlternateNames() => AlternateNames.ToArray();

    public IAlternateName AddNewAlternateName()
    {
        var alternateName = new AlternateName { GameId = Id };
        AlternateNames.Add(alternateName);
        return alternateName;
    }

    public bool TryRemoveAlternateNames(IAlternateName alternateName) => alternateName is AlternateName name && AlternateNames.Remove(name);

    /// <summary>
    /// These return the stored paths as they are, which may be empty.
    /// </summary>
    public string GetManualPath() => ManualPath;
    public string GetMusicPath() => MusicPath;
    public string GetThemeVideoPath() => ThemeVideoPath;

    /// <summary>
    /// The theme video is used only when requested and not blank; otherwise the result is
    /// VideoPath, which may itself be blank.
    /// </summary>
    public string GetVideoPath(bool prioritizeThemeVideos = false)
        => prioritizeThemeVideos && !string.IsNullOrWhiteSpace(ThemeVideoPath) ? ThemeVideoPath : VideoPath;

    /// <summary>
    /// The match on VideoTypes.ThemeVideo is exact and case-sensitive; any other type gives
    /// VideoPath.
    /// </summary>
    public string GetVideoPath(string videoType) => videoType == VideoTypes.ThemeVideo ? ThemeVideoPath : VideoPath;

    /// <summary>
    /// Configure, OpenFolder, OpenManual and Play are the desktop app's (README): the message says
    /// so. So are the new media file paths, which need its media folders: they are null.
    /// </summary>
    public string Configure() => DataManager.NeedsDesktopApp;
    public string OpenFolder() => DataManager.NeedsDesktopApp;
    public string OpenManual() => DataManager.NeedsDesktopApp;
    public string Play() => DataManager.NeedsDesktopApp;
    /// <summary>
    /// These return null rather than a path, so callers need to check the result before using it.
    /// </summary>
    public string GetNewManualFilePath(string extension) => null!;
    public string GetNewThemeVideoFilePath(string extension) => null!;
    [Obsolete($"{nameof(GetNewVideoFilePath)} is obsolete, please use {nameof(GetNextVideoFilePath)} instead.")]
    public string GetNewVideoFilePath(string extension) => null!;
    public string GetNextVideoFilePath(string videoType, string extension) => null!;
    public string GetNewMusicFilePath(string extension) => null!;
    public string GetNextAvailableImageFilePath(string extension, string imageType, string region) => null!;
    /// <summary>
    /// Both overloads return empty arrays, never null, so callers can loop over the result without
    /// a check.
    /// </summary>
    public ImageDetails[] GetAllImagesWithDetails() => Array.Empty<ImageDetails>();
    public ImageDetails[] GetAllImagesWithDetails(string imageType) => Array.Empty<ImageDetails>();

    /// <summary>
    /// The game's platform (when asked), release year, developer and publisher, joined by " - ".
    /// </summary>
    public string GetBigBoxDetails(bool showPlatform)
    {
        // ReleaseDate's year takes priority over ReleaseYear, and blank parts are dropped so no
        // separator is doubled. For example, platform "Arcade", a ReleaseDate in 1994, developer
        // "A" and a blank publisher give "Arcade - 1994 - A". If every part is blank, the result
        // is an empty string.
        return string.Join(" - ", new[] { showPlatform ? Platform : null, ReleaseDate?.Year.ToString() ?? ReleaseYear?.ToString(), Developer, Publisher }
            .Where(value => !string.IsNullOrWhiteSpace(value)));
    }

    public KeyValuePair<IGameController, int?>[] GetControllerSupport()
    {
        // With no data manager the controller list is empty, so every support record is dropped
        // below and the result is an empty array.
        var controllers = Root.DataManager?.GameControllers ?? new List<GameController>();
        // Each support record looks up its controller by Id, keeping ControllerSupport order.
        // Records whose controller isn't in the library are skipped, and the support level may be
        // null.
        return ControllerSupport.Select(s => (Support: s, Controller: controllers.FirstOrDefault(c => c.Id == s.ControllerId)))
            .Where(pair => pair.Controller is not null)
            .Select(pair => new KeyValuePair<IGameController, int?>(pair.Controller!, pair.Support.SupportLevel))
            .ToArray();
    }

    /// <summary>
    /// Adds the controller to the library when it is new there; false when the game already lists
    /// it.
    /// </summary>
    public bool AddControllerSupport(string controllerName, string controllerCategory, int? supportLevel)
    {
        var manager = Root.DataManager;
        if (manager is null)
        {
            return false;
        }

        // The library call runs before the duplicate check, so it happens even when this method
        // returns false.
        var controllerId = manager.AddGameController(controllerName, controllerCategory);
        // Duplicates are judged by controller Id, not by name, and the existing support level is
        // kept.
        if (ControllerSupport.Any(s => s.ControllerId == controllerId))
        {
            return false;
        }

        ControllerSupport.Add(new GameControllerSupport { GameId = Id, ControllerId = controllerId, SupportLevel = supportLevel });
        return true;
    }

    /// <summary>
    /// Only the title changes here; moving media files is the desktop app's (README).
    /// </summary>
    public void UpdateTitleAndMigrateMedia(string newTitle)
    {
        Title = newTitle;
    }

    /// <summary>
    /// The game's own command line, or else that of its emulator's settings for its platform.
    /// </summary>
    public string GetEffectiveCommandLine()
    {
        // A command line of only whitespace counts as none.
        if (!string.IsNullOrWhiteSpace(CommandLine))
        {
            return CommandLine;
        }

        // The fallback looks up this game's EmulatorId and Platform. No data manager, or a null
        // answer, gives an empty string.
        return Root.DataManager?.GetEmulatorPlatformCommandLine(EmulatorId, Platform) ?? string.Empty;
    }
}
