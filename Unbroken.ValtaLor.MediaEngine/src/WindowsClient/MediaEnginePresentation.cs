using Unbroken.ValtaLor.MediaEngine.WindowsClient.Presentation;

namespace Unbroken.ValtaLor.MediaEngine.WindowsClient;

/// <summary>
/// Process-wide presentation orchestration shared by media playback clients,
/// typically invoked during application shutdown.
/// </summary>
public static class MediaEnginePresentation
{
    /// <summary>
    /// Releases shared presentation resources off the application dispatcher in preparation
    /// for process shutdown.
    /// </summary>
    /// <param name="cancellationToken">Cancels the shutdown operation.</param>
    public static Task ShutdownAsync(CancellationToken cancellationToken = default) =>
        PresentationDispatcher.Shared.ShutdownAsync()
            .WaitAsync(TimeSpan.FromSeconds(5), cancellationToken);
}
