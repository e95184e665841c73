/*
 * Outcome codes for plugin service calls. Success has value zero, so it is the default.
 */
namespace Unbroken.ValtaLor.Plugins.Services;

public enum PluginServiceStatus
{
    Success,
    NotLoaded,
    Unconfigured,
    ProviderUnavailable,
    Unsupported,
    Incomplete,
    Failed
}
