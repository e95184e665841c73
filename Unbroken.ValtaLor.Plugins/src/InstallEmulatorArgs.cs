/*
 * Immutable install request: the platform, a three-argument progress callback, a cancellation
 * poll, and optional existing emulator, version and create flag.
 */
using System;
using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins;

public class InstallEmulatorArgs
{
    public IEmulator ExistingEmulator { get; }

    public string Platform { get; }

    public Action<string, string, double?> ReportProgressAction { get; }

    public Func<bool> ShouldCancelFunc { get; }

    public bool ShouldCreateEmulator { get; }

    public string Version { get; }

    /// <summary>
    /// Unless overridden, existing and version are null and createEmulator is true. None of the
    /// arguments is checked for null.
    /// </summary>
    public InstallEmulatorArgs(string platform, Action<string, string, double?> reportProgressAction, Func<bool> cancelFunc, IEmulator existing = null, string version = null, bool createEmulator = true)
    {
        Platform = platform;
        ReportProgressAction = reportProgressAction;
        ShouldCancelFunc = cancelFunc;
        ShouldCreateEmulator = createEmulator;
        ExistingEmulator = existing;
        Version = version;
    }
}
