/*
 * Launch preparation result. NewCommandLine stays null unless the plugin assigns it.
 */
namespace Unbroken.ValtaLor.Plugins;

public class PrepareForLaunchResponse : PluginResponse
{
    public string NewCommandLine { get; set; }

    public PrepareForLaunchResponse(bool success, string message = null) : base(success, message)
    {
    }
}
