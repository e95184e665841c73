/*
 * Install outcome: a failure keeps only a message, while a success also requires the installed
 * emulator.
 */
using System;
using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins;

public class EmulatorInstallResponse : PluginResponse
{
    public IEmulator InstalledEmulator { get; }

    public EmulatorInstallResponse(string message) : base(false, message)
    {
        InstalledEmulator = null;
    }

    public EmulatorInstallResponse(IEmulator installed, string message = null) : base(true, message)
    {
        // A null emulator throws here, so a successful response always carries one.
        InstalledEmulator = installed ?? throw new ArgumentNullException(nameof(installed));
    }
}
