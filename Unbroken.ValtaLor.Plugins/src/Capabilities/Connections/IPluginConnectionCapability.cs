using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Unbroken.ValtaLor.Plugins.Models.Forms;
using Unbroken.ValtaLor.Plugins.Models.Localization;

namespace Unbroken.ValtaLor.Plugins.Capabilities.Connections;

/// <summary>
/// Account connections owned by a plugin.
/// </summary>
public interface IPluginConnectionCapability
{
    /// <summary>
    /// Other plugins name this value in ConnectionOwnerIds to reference these connections.
    /// </summary>
    string ConnectionOwnerId { get; }

    PluginText ConnectionDisplayName { get; }

    /// <summary>
    /// Listeners re-read GetConnectionsAsync when this is raised.
    /// </summary>
    event EventHandler? ConnectionsChanged;

    Task<IReadOnlyCollection<PluginConnectionMethod>> GetConnectionMethodsAsync(
        PluginConnectionRequest request,
        CancellationToken cancellationToken);

    Task<IReadOnlyCollection<PluginConnection>> GetConnectionsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Takes a connection id as reported by GetConnectionsAsync.
    /// </summary>
    Task DisconnectAsync(string connectionId, CancellationToken cancellationToken);
}

/// <summary>
/// Connection owners whose connections a plugin references.
/// </summary>
public interface IPluginConnectionReferencesCapability
{
    /// <summary>
    /// Each entry is a ConnectionOwnerId of the plugin that owns the connections.
    /// </summary>
    IReadOnlyCollection<string> ConnectionOwnerIds { get; }
}

/// <summary>
/// Presentation of one way to establish a connection.
/// </summary>
public interface IPluginConnectionPresentation
{
    PluginText Name { get; }
}

/// <summary>
/// Connection established through a browser sign-in.
/// </summary>
public interface IPluginBrowserConnectionPresentation : IPluginConnectionPresentation
{
    /// <summary>
    /// BeginAsync starts the sign-in. IsCompletionUri tells which navigated address ends it, and
    /// CompleteAsync finishes with that response.
    /// </summary>
    Task<PluginBrowserConnectionRequest> BeginAsync(CancellationToken cancellationToken);

    bool IsCompletionUri(Uri uri);

    Task<PluginConnectionResult> CompleteAsync(
        PluginBrowserConnectionResponse response,
        CancellationToken cancellationToken);
}

/// <summary>
/// Connection established through a plugin form.
/// </summary>
public interface IPluginFormConnectionPresentation : IPluginConnectionPresentation
{
    PluginFormDefinition Form { get; }

    /// <summary>
    /// The keys are the field ids of Form.
    /// </summary>
    Task<PluginConnectionResult> SubmitAsync(
        IReadOnlyDictionary<string, string> values,
        CancellationToken cancellationToken);
}

/// <summary>
/// Outcome of a connection attempt.
/// </summary>
public enum PluginConnectionOutcome
{
    /// <summary>
    /// Connected is zero, so a default outcome reads as connected.
    /// </summary>
    Connected,
    Cancelled,
    Failed
}

/// <summary>
/// Connection state reported by a connection-capable plugin.
/// </summary>
public enum PluginConnectionState
{
    /// <summary>
    /// Unknown is zero, so a default state makes no claim about the connection.
    /// </summary>
    Unknown,
    Connected,
    RequiresReconnect
}
