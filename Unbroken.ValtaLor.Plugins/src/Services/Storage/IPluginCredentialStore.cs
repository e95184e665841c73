/*
 * Declares per-owner storage of connections, each holding named string values, and raises
 * CredentialsChanged for subscribers.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Unbroken.ValtaLor.Plugins.Services.Storage;

public interface IPluginCredentialStore
{
    event EventHandler<PluginCredentialsChangedEventArgs>? CredentialsChanged;
    Task<IReadOnlyCollection<PluginStoredConnection>> GetConnectionsAsync(string ownerId, CancellationToken cancellationToken);
    /// <summary>
    /// Returns one named value of an owner's connection; the nullable result type allows for no
    /// value being returned.
    /// </summary>
    Task<string?> GetValueAsync(
        string ownerId,
        string connectionId,
        string name,
        CancellationToken cancellationToken);
    Task SaveConnectionAsync(
        PluginStoredConnection connection,
        IReadOnlyDictionary<string, string> values,
        CancellationToken cancellationToken);
    Task<PluginCredentialSnapshot?> GetSnapshotAsync(string ownerId, string connectionId, CancellationToken cancellationToken);
    /// <summary>
    /// Takes a snapshot of the type GetSnapshotAsync returns, together with the replacement
    /// connection and values; the bool result reports whether the update went through.
    /// </summary>
    Task<bool> TryUpdateConnectionAsync(
        PluginCredentialSnapshot snapshot,
        PluginStoredConnection connection,
        IReadOnlyDictionary<string, string> values,
        CancellationToken cancellationToken);
    Task RemoveConnectionAsync(string ownerId, string connectionId, CancellationToken cancellationToken);
}
