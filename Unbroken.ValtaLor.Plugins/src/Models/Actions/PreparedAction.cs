/*
 * Describes an action ready to run: the process to start, how it is presented, and which event
 * counts as the action being observed. The constructor rejects a null plan and enum values outside
 * the declared members. ActionPlan requires a non-blank file name and lets arguments and working
 * directory be absent or non-blank, but not empty.
 */
namespace Unbroken.ValtaLor.Plugins.Models.Actions;

public class PreparedAction
{
    public PreparedAction(
        ActionPlan entryPlan,
        ActionPresentation presentation = ActionPresentation.DirectExecution,
        ActionObservation observation = ActionObservation.EntryProcessStarted)
    {
        ArgumentNullException.ThrowIfNull(entryPlan);
        // An integer cast to the enum can fall outside its declared members, so such values throw
        // here.
        if (!Enum.IsDefined(presentation))
        {
            throw new ArgumentOutOfRangeException(nameof(presentation));
        }

        if (!Enum.IsDefined(observation))
        {
            throw new ArgumentOutOfRangeException(nameof(observation));
        }

        Observation = observation;
        EntryPlan = entryPlan;
        Presentation = presentation;
    }

    public ActionObservation Observation { get; }
    public ActionPlan EntryPlan { get; }
    public ActionPresentation Presentation { get; }

    /// <summary>
    /// When true, the executor starts this action from ValtaLor-saved additional application or
    /// emulator launch configuration. Direct/custom actions defined by the plugin leave this false.
    /// </summary>
    public bool UseSavedLaunchSettings { get; init; }
}

public sealed class ActionPlan
{
    private string? arguments;
    private string? workingDirectory;

    /// <summary>
    /// Defaults to true, so the process is started through the shell unless the initializer sets
    /// this to false.
    /// </summary>
    public bool UseShellExecute { get; init; } = true;

    public ActionPlan(string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        FileName = fileName;
    }

    public string FileName { get; }

    public string? Arguments
    {
        get => arguments;
        init
        {
            // Null means no arguments; an empty or whitespace string throws.
            ActionContractGuard.ThrowIfNullOrWhiteSpaceWhenNotNull(value, nameof(value));
            arguments = value;
        }
    }

    public string? WorkingDirectory
    {
        get => workingDirectory;
        init
        {
            // Null leaves the working directory unset; an empty or whitespace string throws.
            ActionContractGuard.ThrowIfNullOrWhiteSpaceWhenNotNull(value, nameof(value));
            workingDirectory = value;
        }
    }
}
