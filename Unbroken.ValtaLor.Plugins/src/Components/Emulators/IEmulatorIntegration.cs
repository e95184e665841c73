using System.Collections.Generic;
using Unbroken.ValtaLor.Plugins.Data;
using Unbroken.ValtaLor.Plugins.Models.Actions;

namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// Declares an emulator plugin and optional components.
/// </summary>
public interface IEmulatorIntegration : IPluginComponentMetadata
{
    /// <summary>
    /// Narrows the host's emulators to those this plugin handles.
    /// </summary>
    IEnumerable<IEmulator> GetApplicableEmulators(IEnumerable<IEmulator> emulators);
    EmulatorPlatformSupport IsPlatformSupported(string platform);
}
