using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Unbroken.ValtaLor.Plugins.Capabilities.Configuration;

/// <summary>
/// Supplies the configuration forms a plugin exposes to the host.
/// </summary>
public interface IPluginConfigurationFormsCapability
{
    /// <summary>
    /// The host shows these forms to edit the plugin's configuration.
    /// </summary>
    Task<IReadOnlyCollection<PluginConfigurationForm>> GetConfigurationFormsAsync(CancellationToken cancellationToken);
}

/// <summary>
/// Configuration values resolved for one scope, falling back to form defaults.
/// </summary>
public interface IPluginConfigurationValues
{
    bool TryGetValue(string key, out string value);

    string GetString(string key, string defaultValue = "");

    bool GetBoolean(string key, bool defaultValue = false);

    int GetInt32(string key, int defaultValue = 0);

    /// <summary>
    /// Writes to the scope these values were resolved for.
    /// </summary>
    void SetValue(string key, string? value);
}
