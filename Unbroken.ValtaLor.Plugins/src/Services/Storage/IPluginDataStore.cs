/*
 * Declares byte-array value storage for plugins, where get, set and remove each take their own
 * request type and a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Unbroken.ValtaLor.Plugins.Services.Storage;

public interface IPluginDataStore
{
    Task<byte[]> GetValueAsync(
        PluginDataStoreGetRequest request,
        CancellationToken cancellationToken);

    Task SetValueAsync(
        PluginDataStoreSetRequest request,
        CancellationToken cancellationToken);

    Task RemoveValueAsync(
        PluginDataStoreRemoveRequest request,
        CancellationToken cancellationToken);
}
