/*
 * Declares two enums, one for how an action is presented and one for what observation it reports.
 * DirectExecution and EntryProcessStarted are the zero defaults.
 */
namespace Unbroken.ValtaLor.Plugins.Models.Actions;

public enum ActionPresentation
{
    DirectExecution,
    ProviderUiHandoff
}

public enum ActionObservation
{
    EntryProcessStarted,
    InstallationStateObserved
}
