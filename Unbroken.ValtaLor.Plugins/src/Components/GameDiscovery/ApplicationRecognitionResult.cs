namespace Unbroken.ValtaLor.Plugins.Components.GameDiscovery;

/// <summary>Represents the outcome of application-based identification.</summary>
public sealed class ApplicationRecognitionResult
{
    /// <summary>
    /// Private so that results come only from the factories and static instances, which keep the
    /// outcome consistent with the data.
    /// </summary>
    private ApplicationRecognitionResult(
        ApplicationRecognitionOutcome outcome,
        DiscoveredGame? game = null,
        GameImportDetails? importDetails = null)
    {
        Outcome = outcome;
        Game = game;
        ImportDetails = importDetails;
    }

    /// <summary>Gets the recognition outcome.</summary>
    public ApplicationRecognitionOutcome Outcome { get; }

    /// <summary>Gets the recognized game or null for unrecognized or excluded applications.</summary>
    public DiscoveredGame? Game { get; }

    /// <summary>Gets optional import-only data for a recognized application.</summary>
    public GameImportDetails? ImportDetails { get; }

    /// <summary>Creates a recognized result.</summary>
    /// <param name="game">The recognized game.</param>
    /// <returns>A recognized application result.</returns>
    public static ApplicationRecognitionResult ForGame(
        DiscoveredGame game,
        GameImportDetails? importDetails = null)
    {
        // A recognized result must carry a game; use ForApplication for a non-game application.
        ArgumentNullException.ThrowIfNull(game);
        return new ApplicationRecognitionResult(
            ApplicationRecognitionOutcome.Recognized,
            game,
            importDetails);
    }

    /// <summary>Creates a selectable non-game application result.</summary>
    /// <param name="importDetails">Provider-specific data needed only if the application is imported.</param>
    /// <returns>A recognized application result without a game-library presentation.</returns>
    public static ApplicationRecognitionResult ForApplication(GameImportDetails importDetails)
    {
        ArgumentNullException.ThrowIfNull(importDetails);
        // Recognized with no Game, so callers cannot treat a null Game as meaning unrecognized;
        // they must check Outcome.
        return new ApplicationRecognitionResult(
            ApplicationRecognitionOutcome.Recognized,
            importDetails: importDetails);
    }

    /// <summary>Gets the result when the plugin does not recognize the application.</summary>
    public static ApplicationRecognitionResult Unrecognized { get; } =
        new(ApplicationRecognitionOutcome.Unrecognized);

    /// <summary>Gets the result when the application belongs to the plugin's launcher or otherwise must be excluded.</summary>
    public static ApplicationRecognitionResult Excluded { get; } =
        new(ApplicationRecognitionOutcome.Exclude);
}
