/*
 * Captures the credential values of one stored connection at one revision, plus an event argument
 * naming an owner and connection that changed.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Unbroken.ValtaLor.Plugins.Services.Storage;

/// <summary>Immutable credential values captured for one consistent connection revision.</summary>
public sealed class PluginCredentialSnapshot
{
    public PluginCredentialSnapshot(
        PluginStoredConnection connection,
        string revision,
        IReadOnlyDictionary<string, string> values)
    {
        // Each argument is validated before any assignment, so a failed check leaves no partly
        // built snapshot.
        System.ArgumentNullException.ThrowIfNull(connection);
        System.ArgumentException.ThrowIfNullOrWhiteSpace(revision);
        System.ArgumentNullException.ThrowIfNull(values);
        Connection = connection;
        Revision = revision;
        // The values are copied into a new dictionary using ordinal comparison and then wrapped
        // read-only. Later changes to the caller's dictionary don't show here, and lookups are
        // case-sensitive whatever comparer the input used. For example, "Token" won't find
        // "token".
        Values = new ReadOnlyDictionary<string, string>(
            new Dictionary<string, string>(values, System.StringComparer.Ordinal));
    }

    public PluginStoredConnection Connection
    {
        get;
    }
    public string Revision
    {
        get;
    }
    public IReadOnlyDictionary<string, string> Values
    {
        get;
    }

    /// <summary>
    /// Returns null both for a missing name and for a name stored with a null value. A null name
    /// throws from the dictionary lookup.
    /// </summary>
    public string GetValue(string name)
    {
        return Values.TryGetValue(name, out var value) ? value : null;
    }
}

/// <summary>Host event emitted after a plugin credential connection changes.</summary>
public sealed class PluginCredentialsChangedEventArgs : System.EventArgs
{
    /// <summary>
    /// Both identifiers must be non-blank; null throws ArgumentNullException, while empty or
    /// whitespace throws ArgumentException.
    /// </summary>
    public PluginCredentialsChangedEventArgs(string ownerId, string connectionId)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(ownerId);
        System.ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        OwnerId = ownerId;
        ConnectionId = connectionId;
    }

    public string OwnerId
    {
        get;
    }
    public string ConnectionId
    {
        get;
    }
}
