/*
 * Holds one emulator's entry for a platform. AutoExtract is bool?, so it can stay null instead of
 * true or false.
 */
namespace Unbroken.ValtaLor.Plugins.Data;

public interface IEmulatorPlatform
{
    bool? AutoExtract { get; set; }
    string EmulatorId { get; }
    string Platform { get; set; }
    string CommandLine { get; set; }
    bool IsDefault { get; set; }
    bool M3uDiscLoadEnabled { get; set; }
}
