/*
 * Base result holding a success flag and an optional message, both fixed at construction.
 */
namespace Unbroken.ValtaLor.Plugins;

public class PluginResponse
{
    public string Message
    {
        get;
    }

    public bool WasSuccess
    {
        get;
    }

    public PluginResponse(bool success, string message = null)
    {
        WasSuccess = success;
        Message = message;
    }
}
