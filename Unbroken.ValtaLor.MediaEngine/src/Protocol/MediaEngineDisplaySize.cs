namespace Unbroken.ValtaLor.MediaEngine.Protocol;

/// <summary>
/// A size in device-independent display units.
/// </summary>
/// <param name="Width">The horizontal size in device-independent units.</param>
/// <param name="Height">The vertical size in device-independent units.</param>
internal readonly record struct MediaEngineDisplaySize(double Width, double Height);
