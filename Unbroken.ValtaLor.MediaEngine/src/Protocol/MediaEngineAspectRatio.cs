using System.Numerics;

namespace Unbroken.ValtaLor.MediaEngine.Protocol;

/// <summary>
/// An exact pixel aspect ratio.
/// </summary>
internal readonly record struct MediaEngineAspectRatio
{
    private MediaEngineAspectRatio(ulong numerator, ulong denominator)
    {
        Numerator = numerator;
        Denominator = denominator;
    }

    /// <summary>
    /// The number of horizontal pixels in the simplified ratio; always greater than 0.
    /// </summary>
    public ulong Numerator { get; }

    /// <summary>
    /// The number of vertical pixels in the simplified ratio; always greater than 0.
    /// </summary>
    public ulong Denominator { get; }

    /// <summary>
    /// Creates a simplified pixel aspect ratio.
    /// </summary>
    /// <param name="numerator">The number of horizontal pixels; must be greater than 0.</param>
    /// <param name="denominator">The number of vertical pixels; must be greater than 0.</param>
    /// <returns>The equivalent ratio expressed in lowest terms.</returns>
    public static MediaEngineAspectRatio Create(ulong numerator, ulong denominator)
    {
        ArgumentOutOfRangeException.ThrowIfZero(numerator);
        ArgumentOutOfRangeException.ThrowIfZero(denominator);

        // Both inputs are nonzero, so the divisor is at least 1 and the division is safe, e.g.
        // 1920:1080 has divisor 120 and gives 16:9.
        var divisor = GreatestCommonDivisor(numerator, denominator);
        return new MediaEngineAspectRatio(numerator / divisor, denominator / divisor);
    }

    /// <summary>
    /// Euclid's algorithm; with right never starting at zero here, the result is always a positive
    /// divisor of both inputs.
    /// </summary>
    static ulong GreatestCommonDivisor(ulong left, ulong right)
    {
        while (right != 0)
        {
            var remainder = left % right;
            left = right;
            right = remainder;
        }

        return left;
    }
}
