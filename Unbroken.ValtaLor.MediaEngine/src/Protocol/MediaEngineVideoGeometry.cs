/*
 * Turns the sizes reported in a video format change into display geometry: the visible rectangle
 * inside the frame, the display aspect ratio and the resulting display size. GetDisplaySize relies
 * on the other two. GetDisplayAspectRatio falls back to GetVisibleRect when no usable display
 * ratio is reported. All three reject non-positive frame dimensions. FromSampleAspectRatio stands
 * apart and builds a ratio from the frame size and the sample aspect ratio.
 */
namespace Unbroken.ValtaLor.MediaEngine.Protocol;

internal readonly record struct MediaEngineVisibleRect(
    int X,
    int Y,
    int Width,
    int Height);

internal static class MediaEngineVideoGeometry
{
    public static MediaEngineAspectRatio FromSampleAspectRatio(
        uint width,
        uint height,
        uint sampleAspectRatioNumerator,
        uint sampleAspectRatioDenominator,
        bool swapsAxes)
    {
        ArgumentOutOfRangeException.ThrowIfZero(width);
        ArgumentOutOfRangeException.ThrowIfZero(height);

        // A zero numerator or denominator is read as 1, so an unset sample aspect ratio means
        // square samples. For example, 720x576 with 16:15 passes 11520 and 8640 to Create.
        ulong par_numerator = sampleAspectRatioNumerator == 0 ? 1UL : sampleAspectRatioNumerator;
        ulong par_denominator = sampleAspectRatioDenominator == 0 ? 1UL : sampleAspectRatioDenominator;
        ulong par_width = checked(width * par_numerator);
        ulong par_height = checked(height * par_denominator);
        // When swapsAxes is set, the parts are passed in reverse order, which inverts the ratio
        // for a picture whose axes are swapped.
        return swapsAxes
            ? MediaEngineAspectRatio.Create(par_height, par_width)
            : MediaEngineAspectRatio.Create(par_width, par_height);
    }

    public static MediaEngineAspectRatio GetDisplayAspectRatio(FormatChangedEvent format)
    {
        ArgumentNullException.ThrowIfNull(format);

        // A reported display aspect wins; it is used only when both parts are positive, otherwise
        // the visible picture shape is used.
        if (format.DisplayAspectRatioNumerator > 0 && format.DisplayAspectRatioDenominator > 0)
        {
            return MediaEngineAspectRatio.Create(
                format.DisplayAspectRatioNumerator,
                format.DisplayAspectRatioDenominator);
        }

        if (format.Width <= 0 || format.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(format), "Video format dimensions must be positive.");
        }

        MediaEngineVisibleRect visible_rect = GetVisibleRect(format);
        // With no usable reported ratio, the shape of the visible area is used instead; for
        // example, a 1920x1080 visible rect gives Create(1920, 1080).
        return checked(MediaEngineAspectRatio.Create((ulong)visible_rect.Width, (ulong)visible_rect.Height));
    }

    public static MediaEngineDisplaySize GetDisplaySize(FormatChangedEvent format)
    {
        ArgumentNullException.ThrowIfNull(format);

        MediaEngineVisibleRect visible_rect = GetVisibleRect(format);
        MediaEngineAspectRatio aspect_ratio = GetDisplayAspectRatio(format);
        // The height is kept and the width is scaled by the aspect ratio, so a 1440x1080 visible
        // area with 16:9 gives 1920 by 1080.
        double display_height = visible_rect.Height;
        return new MediaEngineDisplaySize(
            display_height * aspect_ratio.Numerator / aspect_ratio.Denominator,
            display_height);
    }

    public static MediaEngineVisibleRect GetVisibleRect(FormatChangedEvent format)
    {
        ArgumentNullException.ThrowIfNull(format);
        if (format.Width <= 0 || format.Height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(format), "Video format dimensions must be positive.");
        }

        // When both visible sizes are zero, no crop was reported, so the whole frame counts as
        // visible.
        if (format.VisibleWidth == 0 && format.VisibleHeight == 0)
        {
            return new MediaEngineVisibleRect(0, 0, format.Width, format.Height);
        }

        // Comparing against Width - VisibleWidth instead of adding VisibleX + VisibleWidth keeps
        // the bounds check from overflowing int.
        if (format.VisibleX < 0 ||
            format.VisibleY < 0 ||
            format.VisibleWidth <= 0 ||
            format.VisibleHeight <= 0 ||
            format.VisibleX > format.Width - format.VisibleWidth ||
            format.VisibleY > format.Height - format.VisibleHeight)
        {
            throw new ArgumentOutOfRangeException(
                nameof(format),
                "Visible video rectangle must fit within the shared frame buffer.");
        }

        return new MediaEngineVisibleRect(
            format.VisibleX,
            format.VisibleY,
            format.VisibleWidth,
            format.VisibleHeight);
    }
}
