/*
 * Abstract playlist source that returns prioritized and random playlists, each as a
 * ProvideResponse.
 */
namespace Unbroken.ValtaLor.Plugins;

public abstract class PlaylistProviderPlugin
{
    public abstract ProvideResponse ProvidePrioritizedPlaylists();

    public abstract ProvideResponse ProvideRandomPlaylists();
}
