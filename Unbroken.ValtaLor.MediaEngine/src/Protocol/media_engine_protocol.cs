#pragma warning disable 1591, 0612, 3021, 8981
#region Designer generated code
using pb = global::Google.Protobuf;
using pbc = global::Google.Protobuf.Collections;
using pbr = global::Google.Protobuf.Reflection;
namespace Unbroken.ValtaLor.MediaEngine.Protocol {

  /// <summary>
  /// Wire values are fixed by the protocol, so renumbering or reusing a number breaks compatibility
  /// with the worker. Zero is the default an unset field decodes to, so it means an empty slot.
  /// </summary>
  internal enum MediaEngineSessionState {
    /// <summary>
    /// Empty session slot, no foreground video or background audio has been opened.
    /// </summary>
    [pbr::OriginalName("Empty")] Empty = 0,
    /// <summary>
    /// A native open operation is in progress.
    /// </summary>
    [pbr::OriginalName("Opening")] Opening = 1,
    /// <summary>
    /// Open state from the native media element.
    /// </summary>
    [pbr::OriginalName("OpenState")] OpenState = 2,
    /// <summary>
    /// Playing state from the native media element.
    /// </summary>
    [pbr::OriginalName("Playing")] Playing = 3,
    /// <summary>
    /// Paused state from the native media element.
    /// </summary>
    [pbr::OriginalName("Paused")] Paused = 4,
    /// <summary>
    /// Stopped state from the native media element.
    /// </summary>
    [pbr::OriginalName("Stopped")] Stopped = 5,
    /// <summary>
    /// The media reached its normal end boundary.
    /// </summary>
    [pbr::OriginalName("Ended")] Ended = 6,
    /// <summary>
    /// The media failed to open or play.
    /// </summary>
    [pbr::OriginalName("Failed")] Failed = 7,
    /// <summary>
    /// The session was closed.
    /// </summary>
    [pbr::OriginalName("Closed")] Closed = 8,
  }

  /// <summary>
  /// Zero is what an unset kind decodes to, so a message without a kind reads as unknown rather
  /// than as video or audio.
  /// </summary>
  internal enum MediaEngineSessionKind {
    /// <summary>
    /// Unknown session kind.
    /// </summary>
    [pbr::OriginalName("UnknownSessionKind")] UnknownSessionKind = 0,
    /// <summary>
    /// Foreground video.
    /// </summary>
    [pbr::OriginalName("Video")] Video = 1,
    /// <summary>
    /// Background audio.
    /// </summary>
    [pbr::OriginalName("Audio")] Audio = 2,
  }

}

#endregion Designer generated code
