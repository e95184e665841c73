using System;

namespace Unbroken.ValtaLor.MediaEngine.WindowsClient;

/// <summary>
/// Event args carrying an error message for playback failures surfaced from
/// the MediaEngine.
/// </summary>
public sealed class MediaEnginePlaybackFailedEventArgs : EventArgs
{
    /// <summary>
    /// The message is stored as given, with no null or empty check despite the non-nullable
    /// annotation.
    /// </summary>
    public MediaEnginePlaybackFailedEventArgs(string errorMessage)
    {
        ErrorMessage = errorMessage;
    }

    public string ErrorMessage { get; }
}

/// <summary>
/// Event args carrying a new track's metadata, including an optional artwork
/// location.
/// </summary>
public sealed class MediaEngineMetadataChangedEventArgs : EventArgs
{
    /// <summary>
    /// Any of the four values may be null independently, so handlers should not assume a track
    /// reports title, artist, album and artwork together.
    /// </summary>
    public MediaEngineMetadataChangedEventArgs(string? title, string? artist, string? album, string? artworkLocation)
    {
        Title = title;
        Artist = artist;
        Album = album;
        ArtworkLocation = artworkLocation;
    }

    /// <summary>
    /// Get-only properties keep the args unchanged after the event is raised.
    /// </summary>
    public string? Title { get; }

    public string? Artist { get; }

    public string? Album { get; }

    public string? ArtworkLocation { get; }
}
