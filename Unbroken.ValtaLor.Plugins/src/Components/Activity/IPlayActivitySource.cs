using System;
using System.Threading;
using System.Threading.Tasks;

namespace Unbroken.ValtaLor.Plugins.Components.Activity;

/// <summary>
/// Supplies play activity observed by a plugin-owned source.
/// </summary>
public interface IPlayActivitySource : IPluginComponentMetadata
{
    PlayActivitySourceDescriptor Source { get; }

    /// <summary>
    /// Contexts from GetActivityContextAsync are fetched again when this is raised.
    /// </summary>
    event EventHandler? ContextsChanged;

    Task<PlayActivityContextResult> GetActivityContextAsync(CancellationToken cancellationToken);

    Task<PlayActivityResult> GetActivityAsync(PlayActivityRequest request, CancellationToken cancellationToken);
}

/// <summary>
/// Delay before play activity is refreshed after a session ends.
/// </summary>
public interface IPlayActivitySessionRefreshCapability
{
    /// <summary>
    /// A separate interface, so a source that does not implement it declares no delay.
    /// </summary>
    TimeSpan PostSessionRefreshDelay { get; }
}
