/*
 * Represents one library game as plugins see it. It has settable metadata, launch options and
 * startup-screen options, read-only image paths and strings, and child collections for additional
 * applications, custom fields, mounts and alternate names. Path helpers take a file extension, and
 * some also take a video type or an image type and region, then return a path string. Configure,
 * OpenFolder, OpenManual and Play are methods that return strings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;

namespace Unbroken.ValtaLor.Plugins.Data;

public interface IGame
{
    /// <summary>
    /// This is a System.Drawing.Image, so consumers take a dependency on System.Drawing.
    /// </summary>
    Image RatingImage { get; }

    /// <summary>
    /// The image path members have getters only, so plugins cannot assign them through this
    /// interface.
    /// </summary>
    string ScreenshotImagePath { get; }
    string FrontImagePath { get; }
    string MarqueeImagePath { get; }
    string BackImagePath { get; }
    string Box3DImagePath { get; }
    string BackgroundImagePath { get; }
    string Cart3DImagePath { get; }
    string CartFrontImagePath { get; }
    string CartBackImagePath { get; }
    string ClearLogoImagePath { get; }

    string DetailsWithPlatform { get; }
    string DetailsWithoutPlatform { get; }
    string PlatformClearLogoImagePath { get; }

    string ApplicationPath { get; set; }
    string CommandLine { get; set; }
    /// <summary>
    /// Any use compiles with a warning that points to Progress, which is a free-form string and not
    /// a bool.
    /// </summary>
    [Obsolete("Please use progress instead")]
    bool Completed { get; set; }
    string ConfigurationCommandLine { get; set; }
    string ConfigurationPath { get; set; }
    DateTime DateAdded { get; set; }
    DateTime DateModified { get; set; }
    string Developer { get; set; }
    string DosBoxConfigurationPath { get; set; }
    string EmulatorId { get; set; }
    bool Favorite { get; set; }
    /// <summary>
    /// Id has no setter. Child records such as ICustomField and IMount carry it as their GameId.
    /// </summary>
    string Id { get; }
    /// <summary>
    /// Nullable, unlike DateAdded and DateModified, so it can hold no date at all.
    /// </summary>
    DateTime? LastPlayedDate { get; set; }
    string ManualPath { get; set; }
    string MusicPath { get; set; }
    string Notes { get; set; }
    string Platform { get; set; }
    string Publisher { get; set; }
    string Rating { get; set; }
    DateTime? ReleaseDate { get; set; }
    /// <summary>
    /// A separate nullable int that sits beside the nullable ReleaseDate.
    /// </summary>
    int? ReleaseYear { get; set; }
    string RootFolder { get; set; }
    bool ScummVmAspectCorrection { get; set; }
    bool ScummVmFullscreen { get; set; }
    string ScummVmGameDataFolderPath { get; set; }
    string ScummVmGameType { get; set; }
    bool ShowBack { get; set; }
    string SortTitle { get; set; }
    string Source { get; set; }
    /// <summary>
    /// The startup and shutdown members that follow share their names and types with the ones on
    /// IEmulator.
    /// </summary>
    bool OverrideDefaultStartupScreenSettings { get; set; }
    bool UseStartupScreen { get; set; }
    bool HideAllNonExclusiveFullscreenWindows { get; set; }
    int StartupLoadDelay { get; set; }
    int StartupScreenPostLaunchDisplayTime { get; set; }
    bool MonitorStartupShutdownWithProcess { get; set; }
    bool HideMouseCursorInGame { get; set; }
    bool DisableShutdownScreen { get; set; }
    bool AggressiveWindowHiding { get; set; }
    /// <summary>
    /// Three states: true, false, or null when nothing is set.
    /// </summary>
    bool? Installed { get; set; }
    int StarRating { get; set; }
    /// <summary>
    /// Read-only, unlike the settable StarRating, StarRatingFloat and CommunityStarRating around
    /// it.
    /// </summary>
    float CommunityOrLocalStarRating { get; }
    float StarRatingFloat { get; set; }
    float CommunityStarRating { get; set; }
    int CommunityStarRatingTotalVotes { get; set; }
    string Status { get; set; }
    int? ValtaLorDbId { get; set; }
    int? WikipediaId { get; set; }
    string WikipediaUrl { get; set; }
    string Title { get; set; }
    bool UseDosBox { get; set; }
    bool UseScummVm { get; set; }
    string Version { get; set; }
    string Series { get; set; }
    string PlayMode { get; set; }
    string Region { get; set; }
    int PlayCount { get; set; }
    int PlayTime { get; set; }
    bool Portable { get; set; }
    string VideoPath { get; set; }
    string ThemeVideoPath { get; set; }
    bool Hide { get; set; }
    bool Broken { get; set; }
    string CloneOf { get; set; }
    string GenresString { get; set; }

    /// <summary>
    /// Each child kind uses the same trio: Get all returns an array, Add new returns the new
    /// record, and TryRemove returns a bool.
    /// </summary>
    IAdditionalApplication[] GetAllAdditionalApplications();
    IAdditionalApplication AddNewAdditionalApplication();
    bool TryRemoveAdditionalApplication(IAdditionalApplication additionalApplication);
    ICustomField[] GetAllCustomFields();
    ICustomField AddNewCustomField();
    bool TryRemoveCustomField(ICustomField customField);

    IMount[] GetAllMounts();
    IMount AddNewMount();
    bool TryRemoveMount(IMount mount);

    IAlternateName[] GetAllAlternateNames();
    IAlternateName AddNewAlternateName();
    bool TryRemoveAlternateNames(IAlternateName alternateName);

    /// <summary>
    /// BlockingCollection comes from System.Collections.Concurrent and supports adds and takes from
    /// several threads. The plain string arrays below do not. GenresString is a separate settable
    /// member.
    /// </summary>
    BlockingCollection<string> Genres { get; }
    string[] PlayModes { get; }
    string[] Developers { get; }
    string[] Publishers { get; }
    string[] SeriesValues { get; }
    /// <summary>
    /// Read-only, while SortTitle and Title are both settable.
    /// </summary>
    string SortTitleOrTitle { get; }
    string ReleaseType { get; set; }
    int? MaxPlayers { get; set; }
    string VideoUrl { get; set; }
    string Progress { get; set; }

    string GetManualPath();
    string GetMusicPath();
    string GetThemeVideoPath();
    /// <summary>
    /// GetVideoPath() binds to this overload with prioritizeThemeVideos set to false.
    /// GetVideoPath(null) binds to the videoType overload.
    /// </summary>
    string GetVideoPath(bool prioritizeThemeVideos = false);
    string GetVideoPath(string videoType);
    string Configure();
    string GetNewManualFilePath(string extension);
    string GetNewThemeVideoFilePath(string extension);
    /// <summary>
    /// The nameof references keep this message correct if either method is renamed. The replacement
    /// also takes a videoType.
    /// </summary>
    [Obsolete($"{nameof(GetNewVideoFilePath)} is obsolete, please use {nameof(GetNextVideoFilePath)} instead.")]
    string GetNewVideoFilePath(string extension);
    string GetNextVideoFilePath(string videoType, string extension);
    string GetNewMusicFilePath(string extension);
    /// <summary>
    /// Takes an image type and region as well as the extension, more than the other GetNew and
    /// GetNext helpers take.
    /// </summary>
    string GetNextAvailableImageFilePath(string extension, string imageType, string region);
    string OpenFolder();
    string OpenManual();
    string Play();
    string GetBigBoxDetails(bool showPlatform);
    ImageDetails[] GetAllImagesWithDetails();
    ImageDetails[] GetAllImagesWithDetails(string imageType);
    /// <summary>
    /// Each pair holds a controller and a nullable int, so null is an allowed support level.
    /// AddControllerSupport accepts the same int?.
    /// </summary>
    KeyValuePair<IGameController, int?>[] GetControllerSupport();
    bool AddControllerSupport(string controllerName, string controllerCategory, int? supportLevel);
    void UpdateTitleAndMigrateMedia(string newTitle);
    string GetEffectiveCommandLine();
}
