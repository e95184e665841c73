/*
 * Lets a plugin load, save, copy and delete an emulator's own settings as scoped configuration
 * values, and supplies the form page used to edit them. Values returned by LoadSettingsAsync can
 * be edited and handed back to SaveSettingsAsync for the same emulator.
 */
using System.Threading;
using System.Threading.Tasks;
using Unbroken.ValtaLor.Plugins.Capabilities.Configuration;
using Unbroken.ValtaLor.Plugins.Data;

namespace Unbroken.ValtaLor.Plugins.Components.Emulators;

/// <summary>
/// Owns emulator-specific settings that the aggregate ValtaLor GeneralPlugin
/// emulator integration cannot model directly.
/// </summary>
public interface IEmulatorSettingsCapability
{
    Task<PluginConfigurationValues> LoadSettingsAsync(
        IEmulator emulator,
        CancellationToken cancellationToken);

    Task SaveSettingsAsync(
        IEmulator emulator,
        PluginConfigurationValues settings,
        CancellationToken cancellationToken);

    Task CopySettingsAsync(
        IEmulator source,
        IEmulator destination,
        CancellationToken cancellationToken);

    Task DeleteSettingsAsync(IEmulator emulator, CancellationToken cancellationToken);

    PluginConfigurationForm GetSettingsPage(IEmulator emulator);
}
