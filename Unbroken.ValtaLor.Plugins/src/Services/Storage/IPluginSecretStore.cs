/*
 * Declares byte-array secret storage shaped like IPluginDataStore, with get, set and remove taking
 * secret-store request types instead.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Unbroken.ValtaLor.Plugins.Services.Storage;

public interface IPluginSecretStore
{
    Task<byte[]> GetValueAsync(
        PluginSecretStoreGetRequest request,
        CancellationToken cancellationToken);

    Task SetValueAsync(
        PluginSecretStoreSetRequest request,
        CancellationToken cancellationToken);

    Task RemoveValueAsync(
        PluginSecretStoreRemoveRequest request,
        CancellationToken cancellationToken);
}
