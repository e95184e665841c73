namespace Unbroken.ValtaLor.Plugins.Data;

/// <summary>
/// Names of events raised to plugins. Each value is the same text as its constant name.
/// </summary>
public static class SystemEventTypes
{
    /// <summary>
    /// ValtaLor game launcher has successfully launched.
    /// You can now display alerts and/or customize the user interface.
    /// Arguments: none
    /// Race condition: None, all plugins are guaranteed to execute this event.
    /// </summary>
    public const string ValtaLorStartupCompleted = nameof(ValtaLorStartupCompleted);

    /// <summary>
    /// ValtaLor game launcher (not Big Box) will shutdown immediately after this event has been raised.
    /// You may or may not need to finish tasks before this event completes, as proecssing will continue and exit.
    /// All plugins and the ValtaLor application will wait for event processing to finish.
    /// Arguments: none
    /// Race condition: If you spawn a separate task for longer running operations,
    /// some or all of your work may not complete prior to shutdown.
    /// </summary>
    public const string ValtaLorShutdownBeginning = nameof(ValtaLorShutdownBeginning);

    /// <summary>
    /// Indicates that a component of the Plugins package has been initialized.
    /// You can use this to handle plugin dependencies.
    /// Arguments: string product/page
    /// </summary>
    public const string PluginInitialized = nameof(PluginInitialized);

    /// <summary>
    /// Big Box game launcher has successfully launched.
    /// You can now display alerts and/or customize the user interface.
    /// Arguments: none
    /// Race condition: None, all plugins are guaranteed to execute this event.
    /// </summary>
    public const string BigBoxStartupCompleted = nameof(BigBoxStartupCompleted);

    /// <summary>
    /// Big Box game launcher will shutdown immediately after this event has been raised.
    /// You may or may not need to finish tasks before this event completes, as proecssing will continue and exit.
    /// All plugins and the ValtaLor application will wait for event processing to finish.
    /// Arguments: none
    /// Race condition: If you spawn a separate task for longer running operations,
    /// some or all of your work may not complete prior to shutdown.
    /// </summary>
    public const string BigBoxShutdownBeginning = nameof(BigBoxShutdownBeginning);

    /// <summary>
    /// Indicates the Big Box theme has just changed.
    /// Arguments: string theme name
    /// </summary>
    public const string BigBoxThemeChanged = nameof(BigBoxThemeChanged);

    /// <summary>
    /// Indicates that Big Box has just been locked.
    /// Arguments: none
    /// </summary>
    public const string BigBoxLocked = nameof(BigBoxLocked);

    /// <summary>
    /// Indicates that Big Box has just been unlocked.
    /// Arguments: none
    /// </summary>
    public const string BigBoxUnlocked = nameof(BigBoxUnlocked);

    /// <summary>
    /// Indicates that a game is starting. 
    /// Arguments: IGame, IEmulator
    /// Race condition: None, all plugins are guaranteed to execute this event.
    /// </summary>
    public const string GameStarting = nameof(GameStarting);

    /// <summary>
    /// Indicates that a game has exited. 
    /// Arguments: IGame, IEmulator, Stopwatch
    /// Race condition: Plugins may or may not be able to finish executing this event before being shutdown,
    /// as game exit is a user-driven event that may occur at any time.
    /// </summary>
    public const string GameExited = nameof(GameExited);

    /// <summary>
    /// Game selection in the window that also shows game details has changed.
    /// Arguments: none
    /// </summary>
    public const string SelectionChanged = nameof(SelectionChanged);

    /// <summary>
    /// A MAME game session (real-time gameplay period) has started.
    /// Arguments: none
    /// </summary>
    public const string MameGameSessionStarted = nameof(MameGameSessionStarted);

    /// <summary>
    /// A MAME game session (real-time gameplay period) has ended.
    /// Arguments: none
    /// </summary>
    public const string MameGameSessionEnded = nameof(MameGameSessionEnded);

    /// <summary>
    /// A coin has been inserted in a MAME game.
    /// Arguments: none
    /// </summary>
    public const string MameCoinInserted = nameof(MameCoinInserted);

    /// <summary>
    /// A new player has started in a MAME game.
    /// Arguments: none
    /// </summary>
    public const string MamePlayerStarted = nameof(MamePlayerStarted);

}
