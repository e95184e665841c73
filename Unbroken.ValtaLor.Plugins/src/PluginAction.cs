using System;
using System.Collections.Generic;
using System.Drawing;
using Unbroken.ValtaLor.Plugins.Components.Storefronts;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.Plugins.Models.Actions;

namespace Unbroken.ValtaLor.Plugins
{
    /// <summary>
    /// [Required]
    /// The host addin which contains the business logic required to use the plugin.
    /// </summary>
    public interface IBigBoxThemeElementPlugin
    {
        /// <summary>
        /// Method fired when a plugin should reset after a selection change in Big Box.
        /// </summary>
        /// <param name="filterType">The type of the filter active.</param>
        /// <param name="filterValue">The value of the filter currently active.</param>
        /// <param name="platform">The active platform in Big Box.</param>
        /// <param name="category">The active platform category in Big Box.</param>
        /// <param name="playlist">The active playlist in Big Box.</param>
        /// <param name="game">The active game in Big Box.</param>
        void OnSelectionChanged(FilterType filterType, string filterValue, IPlatform platform, IPlatformCategory category, IPlaylist playlist, IGame game);
        
        /// <summary>
        /// Fired when the A-button or equivalent is pressed in the plugin.
        /// </summary>
        /// <returns>True if an action was taken.</returns>
        bool OnEnter();

        /// <summary>
        /// Fired when the B-button or equivalent is pressed in the plugin.
        /// </summary>
        /// <returns>True if an action was taken.</returns>
        bool OnEscape();

        /// <summary>
        /// Fired when the up-button or equivalent is pressed in the plugin.
        /// </summary>
        /// <param name="held">True if this event is a repeat caused by holding the button.</param>
        /// <returns>True if an action was taken.</returns>
        bool OnUp(bool held);

        /// <summary>
        /// Fired when the down-button or equivalent is pressed in the plugin.
        /// </summary>
        /// <param name="held">True if this event is a repeat caused by holding the button.</param>
        /// <returns>True if an action was taken.</returns>
        bool OnDown(bool held);

        /// <summary>
        /// Fired when the left-button or equivalent is pressed in the plugin.
        /// </summary>
        /// <param name="held">True if this event is a repeat caused by holding the button.</param>
        /// <returns>True if an action was taken.</returns>
        bool OnLeft(bool held);

        /// <summary>
        /// Fired when the right-button or equivalent is pressed in the plugin.
        /// </summary>
        /// <param name="held">True if this event is a repeat caused by holding the button.</param>
        /// <returns>True if an action was taken.</returns>
        bool OnRight(bool held);
        
        /// <summary>
        /// Fired when the page-down-button or equivalent is pressed in the plugin.
        /// </summary>
        /// <returns>True if an action was taken.</returns>
        bool OnPageDown();

        /// <summary>
        /// Fired when the page-up-button or equivalent is pressed in the plugin.
        /// </summary>
        /// <returns>True if an action was taken.</returns>
        bool OnPageUp();
    }

    /// <summary>
    /// [Optional]
    /// Provides references and data to the plugin host that are specific to the current install of the plugin.
    /// </summary>
    [Obsolete("Use IPluginDataStore, IPluginSecretStore, or IPluginFileSystemStore instead.")]
    public interface IPluginPaths
    {
        /// <summary>
        /// The location where the plugin is currently installed.
        /// </summary>
        string InstallDirectory { get; }

        /// <summary>
        /// The location where the plugin's settings files can be read and written.
        /// </summary>
        string DataDirectory { get; }
    }

    /// <summary>
    /// [Optional]
    /// </summary>
    [Obsolete("Use IEmulatorCoreCapability instead.")]
    public interface IEmulatorWithCores
    {
        /// <summary>
        /// Used to get all available cores of the emulator.
        /// </summary>
        string[] GetAllAvailableCores(string emulatorFilePath);

        /// <summary>
        /// Used to suggest cores for a specific platform.
        /// </summary>
        string[] GetSuggestedCores(string emulatorFilePath, string platform);
    }

    /// <summary>
    /// [Optional]
    /// Specifies that the plugin requires notifications about certain system events in the host program.
    /// </summary>
    public interface ISystemEventsPlugin
    {
        /// <summary>
        /// Plugins which have registered for system-wide notifications will receive this callback
        /// whenever a new event is raised.
        /// </summary>
        /// <param name="eventType">One of the events in the SystemEventTypes class.</param>
        void OnEventRaised(string eventType);
    }

    /// <summary>
    /// [Optional]
    /// Specifies that the plugin requires notifications about game launching in the host program.
    /// </summary>
    public interface IGameLaunchingPlugin
    {
        /// <summary>
        /// Plugins which have registered for game launching notifications will receive this callback
        /// just before a game is actually launched.
        /// </summary>
        /// <param name="game">The game that is being launched.</param>
        /// <param name="app">The additional app that is being launched.</param>
        /// <param name="emulator">The emulator profile that will be used to launch the game.</param>
        void OnBeforeGameLaunching(IGame game, IAdditionalApplication app, IEmulator emulator);

        /// <summary>
        /// Plugins which have registered for game launching notifications will receive this callback
        /// shortly after a game has been launched.
        /// </summary>
        /// <param name="game">The game that was launched.</param>
        /// <param name="app">The additional app that was launched.</param>
        /// <param name="emulator">The emulator profile that was used to launch the game.</param>
        void OnAfterGameLaunched(IGame game, IAdditionalApplication app, IEmulator emulator);

        /// <summary>
        /// Plugins which have registered for game launching notifications will receive this callback
        /// a while after a game has exited.
        /// </summary>
        void OnGameExited();
    }

    /// <summary>
    /// [Optional]
    /// Specifies that the plugin requires notifications about game configuration in the host program.
    /// </summary>
    public interface IGameConfiguringPlugin
    {
        /// <summary>
        /// Plugins which have registered for game configuration notifications will receive this callback
        /// just before the game configuration screen is opened.
        /// </summary>
        /// <param name="game">The game that is about to have configuration options set.</param>
        void OnBeforeGameConfigurationOpens(IGame game);

        /// <summary>
        /// Plugins which have registered for game configuration notifications will receive this callback
        /// just after the game configuration screen is opened.
        /// </summary>
        /// <param name="game">The game that is about to have configuration options set.</param>
        void OnAfterGameConfigurationOpens(IGame game);

        /// <summary>
        /// Plugins which have registered for game configuration notifications will receive this callback
        /// when the game configuration screen is closed.
        /// </summary>
        /// <param name="game">The game that is about to have configuration options set.</param>
        void OnGameConfigurationExited(IGame game);
    }

    /// <summary>
    /// [Optional]
    /// Specifies that the plugin requires injection into the host's right-click game or games menu.
    /// </summary>
    public interface IGameMenuItemPlugin
    {
        /// <summary>
        /// When false, this plugin will not appear on the game menu when multiple games are selected.
        /// </summary>
        bool SupportsMultipleGames { get; }

        /// <summary>
        /// The case-sensitive caption to be shown in the main game menu.
        /// </summary>
        string Caption { get; }

        /// <summary>
        /// The logo for the plugin that will show up next to the text.
        /// </summary>
        Image IconImage { get; }

        /// <summary>
        /// When false, this plugin will not appear in the ValtaLor portion of the game menu.
        /// </summary>
        bool ShowInValtaLor { get; }

        /// <summary>
        /// When false, this plugin will not appear in the Big Box portion of the game menu.
        /// </summary>
        bool ShowInBigBox { get; }

        /// <summary>
        /// Fired when the host program is gathering menu items for the game list.
        /// </summary>
        /// <param name="selectedGame">The game that was right-clicked.</param>
        /// <returns>True if the plugin should be considered.</returns>    
        bool GetIsValidForGame(IGame selectedGame);

        /// <summary>
        /// Fired when the host program is gathering menu items for the game list.
        /// </summary>
        /// <param name="selectedGames">The games that were right-clicked.</param>
        /// <returns>True if the plugin should be considered.</returns>   
        bool GetIsValidForGames(IGame[] selectedGames);

        /// <summary>
        /// Fired when the plugin is clicked on.
        /// </summary>
        /// <param name="selectedGame">The game that was right-clicked.</param>
        void OnSelected(IGame selectedGame);

        /// <summary>
        /// Fired when the plugin is clicked on.
        /// </summary>
        /// <param name="selectedGames">The games that were right-clicked.</param>
        void OnSelected(IGame[] selectedGames);
    }

    /// <summary>
    /// [Optional]
    /// Specifies that the plugin requires injection into the host's right-click game or games menu.
    /// </summary>
    public interface IGameMultiMenuItemPlugin
    {
        /// <summary>
        /// Generates the menu items for games, given the games that are selected.
        /// </summary>
        IEnumerable<IGameMenuItem> GetMenuItems(params IGame[] selectedGames);
    }

    /// <summary>
    /// [Optional]
    /// Specifies that the plugin requires injection into the host's tools menu.
    /// </summary>
    public interface ISystemMenuItemPlugin
    {
        /// <summary>
        /// The case-sensitive caption to be shown in the main tools menu.
        /// </summary>
        string Caption { get; }

        /// <summary>
        /// The logo for the plugin that will show up next to the text.
        /// </summary>
        Image IconImage { get; }

        /// <summary>
        /// When false, this plugin will not appear in the ValtaLor portion of the main menu.
        /// </summary>
        bool ShowInValtaLor { get; }

        /// <summary>
        /// When false, this plugin will not appear in the Big Box portion of the main menu.
        /// </summary>
        bool ShowInBigBox { get; }

        /// <summary>
        /// When false, this plugin will not appear in the Big Box portion of the main menu
        /// when ValtaLor is locked.
        /// </summary>
        bool AllowInBigBoxWhenLocked { get; }

        /// <summary>
        /// Fired when the plugin is clicked on.
        /// </summary>
        void OnSelected();
    }

    #region Emulator Configuration

    /// <summary>
    /// Emulator settings page option types.
    /// </summary>
    [Obsolete("This emulator option contract is no longer consumed and has no direct replacement.")]
    public enum EmulatorControllerOptionTypes
    {
        /// <summary>
        /// Members are numbered from zero in declaration order, so reordering them changes the
        /// number of every later member.
        /// </summary>
        String,
        Boolean,
        ThreeState,
        Double,
        Integer,
        DateTime,
        FilePath
    }

    #endregion
}
