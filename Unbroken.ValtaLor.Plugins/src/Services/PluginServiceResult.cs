/*
 * Generic service result whose Status must be set in the object initializer, with optional value,
 * message, observation time and staleness flag.
 */
namespace Unbroken.ValtaLor.Plugins.Services;

public sealed class PluginServiceResult<T>
    where T : class
{
    public required PluginServiceStatus Status
    {
        get; init;
    }
    public T Value
    {
        get; init;
    }
    public string Message
    {
        get; init;
    }
    public System.DateTimeOffset? ObservedAt
    {
        get; init;
    }
    public bool IsStale
    {
        get; init;
    }
}
