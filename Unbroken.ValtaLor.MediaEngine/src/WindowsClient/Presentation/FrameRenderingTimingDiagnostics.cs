/*
 * Immutable tally of invalidate calls with their total and maximum tick cost; empty when all three
 * are zero.
 */
namespace Unbroken.ValtaLor.MediaEngine.WindowsClient.Presentation;

internal readonly record struct FrameRenderingTimingDiagnostics(
    long InvalidateCalls,
    long TotalInvalidateTicks,
    long MaxInvalidateTicks)
{
    public bool IsEmpty => InvalidateCalls == 0 && TotalInvalidateTicks == 0 && MaxInvalidateTicks == 0;
}
