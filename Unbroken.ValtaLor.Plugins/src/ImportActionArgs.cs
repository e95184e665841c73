/*
 * Passed to an import action along with the games just imported. It wraps two host callbacks, one
 * reporting progress and one polling for cancellation, which the action calls while it runs.
 */
using System;
using System.Collections.Generic;
using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins;

public class ImportActionArgs
{
    private readonly Action<string, double?> reportProgress;

    private readonly Func<bool> isCancelled;

    public EmulatorImportAction Action { get; }

    public IList<IGame> GamesImported { get; }

    /// <summary>
    /// The constructor doesn't check the delegates, so callers must pass non-null ones before the
    /// two methods below are used.
    /// </summary>
    public ImportActionArgs(EmulatorImportAction action, IList<IGame> games, Action<string, double?> reportProgress, Func<bool> isCancelled)
    {
        Action = action;
        GamesImported = games;
        this.reportProgress = reportProgress;
        this.isCancelled = isCancelled;
    }

    /// <param name="label">A visible progress label that is already localized by the caller.</param>
    public void ReportActionProgress(string label, double? progress)
    {
        // The progress value is nullable, so an action can report a label without a numeric
        // progress.
        reportProgress.Invoke(label, progress);
    }

    public bool ShouldCancelAction()
    {
        // Returns whatever the host callback reports right now, so the action must call this again
        // at each step it wants to be able to stop.
        return isCancelled.Invoke();
    }
}
