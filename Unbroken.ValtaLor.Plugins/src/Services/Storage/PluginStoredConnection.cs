/*
 * Identifies one stored remote connection by owner, connection id and method id, with an optional
 * display name. All fields are fixed after construction.
 */
using Unbroken.ValtaLor.Plugins.Capabilities.Connections;

namespace Unbroken.ValtaLor.Plugins.Services.Storage;

/// <summary>Stable identity and display metadata for one authenticated remote connection.</summary>
public sealed class PluginStoredConnection
{
    public PluginStoredConnection(
        string ownerId,
        string connectionId,
        string methodId,
        string displayName = null)
    {
        // The three identifiers must be non-blank. The display name may be null and is passed to
        // PluginConnectionGuard.OptionalText before it is assigned.
        System.ArgumentException.ThrowIfNullOrWhiteSpace(ownerId);
        System.ArgumentException.ThrowIfNullOrWhiteSpace(connectionId);
        System.ArgumentException.ThrowIfNullOrWhiteSpace(methodId);
        PluginConnectionGuard.OptionalText(displayName, nameof(displayName));
        // Assignment comes only after every check, so an exception leaves no half-initialized
        // instance.
        OwnerId = ownerId;
        ConnectionId = connectionId;
        MethodId = methodId;
        DisplayName = displayName;
    }

    public string OwnerId
    {
        get;
    }
    public string ConnectionId
    {
        get;
    }
    public string MethodId
    {
        get;
    }
    public string DisplayName
    {
        get;
    }
}
