/*
 * A minimal log sink; check IsEnabled to skip building messages when it is off.
 */
namespace Unbroken.ValtaLor.Plugins.Services.Logging;

public interface IPluginLogger
{
    bool IsEnabled { get; }
    void Log(string message);
}
