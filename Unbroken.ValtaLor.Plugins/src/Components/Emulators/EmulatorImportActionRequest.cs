using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// Represents a post-import action request.
/// </summary>
public sealed class EmulatorImportActionRequest
{
    /// <summary>
    /// The callbacks are kept private and reached only through ReportActionProgress and
    /// ShouldCancelAction.
    /// </summary>
    private readonly Func<bool> isCancelled;
    private readonly Action<string?, double?> reportProgress;

    /// <summary>
    /// Gets the type-local identifier of the action to run.
    /// </summary>
    public string ActionId { get; }

    /// <summary>
    /// Gets games and associated data that were imported into ValtaLor.
    /// These collections are only accessible for the duration of the import action.
    /// </summary>
    public IList<IGame> ImportedGames { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="EmulatorImportActionRequest"/> class.
    /// </summary>
    /// <param name="actionId">The type-local identifier of the action to run.</param>
    /// <param name="importedGames">The imported games and associated data collections.</param>
    /// <param name="reportProgress">An action to report the current label and progress of the request.</param>
    /// <param name="isCancelled">A function to determine whether cancellation is pending.</param>
    public EmulatorImportActionRequest(
        string actionId,
        IList<IGame> importedGames,
        Action<string?, double?> reportProgress,
        Func<bool> isCancelled)
    {
        // The ID must be non-blank, matching the rule EmulatorImportAction applies to the Id this
        // refers to.
        ActionId = string.IsNullOrWhiteSpace(actionId)
            ? throw new ArgumentException("An import action identifier is required.", nameof(actionId))
            : actionId;
        // The list is kept by reference, not copied, so it is the same list the caller supplied.
        ImportedGames = importedGames ?? throw new ArgumentNullException(nameof(importedGames));
        this.reportProgress = reportProgress ?? throw new ArgumentNullException(nameof(reportProgress));
        this.isCancelled = isCancelled ?? throw new ArgumentNullException(nameof(isCancelled));
    }

    /// <summary>
    /// Reports the progress of the current action.
    /// </summary>
    /// <param name="label">The text to display in progress indicators.</param>
    /// <param name="progress">The progress percentage, if any.</param>
    public void ReportActionProgress(string? label, double? progress)
    {
        // This call passes the label and progress straight through with no range or null checks; a
        // null progress value reaches the callback as null.
        reportProgress(label, progress);
    }

    /// <summary>
    /// Checks whether cancellation is pending.
    /// </summary>
    /// <returns><c>true</c> if the action should cancel; otherwise, <c>false</c>.</returns>
    public bool ShouldCancelAction()
        => isCancelled();
}
