/*
 * Source description where an initializer must set SourceId and DisplayName, while IsAvailable
 * defaults to false.
 */
namespace Unbroken.ValtaLor.Plugins.Services;

public class PluginSourceInfo
{
    public required string SourceId
    {
        get; init;
    }
    public required string DisplayName
    {
        get; init;
    }
    public bool IsAvailable
    {
        get; init;
    }
}
