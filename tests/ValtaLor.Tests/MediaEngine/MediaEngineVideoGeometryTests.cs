/*
 * Checks the static video-geometry helpers against fixed buffer shapes: reducing a sample aspect
 * ratio to a display ratio, letting a reported display ratio override the buffer shape, choosing
 * the visible crop, and deriving the display size. Every case builds its input through the Format
 * helper, so a zero ratio or zero visible size stands for an unset field.
 */
using Unbroken.ValtaLor.MediaEngine.Protocol;

namespace ValtaLor.Tests.MediaEngine;

public class MediaEngineVideoGeometryTests
{
    /// <summary>
    /// Builds a 32-bit RGB format event with stride width * 4; the ratio and visible-rect
    /// parameters default to zero, which the tests rely on to mean "not reported".
    /// </summary>
    static FormatChangedEvent Format(int width, int height, ulong darNumerator = 0, ulong darDenominator = 0,
        int visibleX = 0, int visibleY = 0, int visibleWidth = 0, int visibleHeight = 0) =>
        new()
        {
            Width = width, Height = height, Stride = width * 4, PixelFormat = MediaEnginePixelFormat.Rv32,
            DisplayAspectRatioNumerator = darNumerator, DisplayAspectRatioDenominator = darDenominator,
            VisibleX = visibleX, VisibleY = visibleY, VisibleWidth = visibleWidth, VisibleHeight = visibleHeight,
        };

    [Fact]
    public void Sample_aspect_ratio_gives_the_reduced_display_shape()
    {
        // PAL DVD: 720x576 with 16:15 pixels is 4:3; rotated it is 3:4; an unset ratio means square pixels.
        Assert.Equal(MediaEngineAspectRatio.Create(4, 3), MediaEngineVideoGeometry.FromSampleAspectRatio(720, 576, 16, 15, false));
        // Rotation swaps the result, so the same 720x576 buffer with 16:15 pixels gives 3:4
        // instead of 4:3.
        Assert.Equal(MediaEngineAspectRatio.Create(3, 4), MediaEngineVideoGeometry.FromSampleAspectRatio(720, 576, 16, 15, true));
        // With square pixels the ratio is the buffer's own, reduced: 1920:1080 divided by their
        // common factor 120 gives 16:9.
        var square = MediaEngineVideoGeometry.FromSampleAspectRatio(1920, 1080, 0, 0, false);
        Assert.Equal((16UL, 9UL), (square.Numerator, square.Denominator));
        // A zero width is rejected rather than giving a zero or undefined ratio, and a zero
        // denominator is rejected when a ratio is built directly.
        Assert.Throws<ArgumentOutOfRangeException>(() => MediaEngineVideoGeometry.FromSampleAspectRatio(0, 576, 1, 1, false));
        Assert.Throws<ArgumentOutOfRangeException>(() => MediaEngineAspectRatio.Create(16, 0));
    }

    [Fact]
    public void Reported_display_aspect_wins_over_the_buffer_shape()
    {
        // A reported 32:18 comes back reduced to 16:9 and replaces the 720x576 buffer's own 5:4.
        Assert.Equal(MediaEngineAspectRatio.Create(16, 9), MediaEngineVideoGeometry.GetDisplayAspectRatio(Format(720, 576, 32, 18)));
        // A zero denominator counts as no report, so the buffer shape is used: 720:576 reduced by
        // 144 is 5:4.
        Assert.Equal(MediaEngineAspectRatio.Create(5, 4), MediaEngineVideoGeometry.GetDisplayAspectRatio(Format(720, 576, 16, 0)));
        Assert.Throws<ArgumentOutOfRangeException>(() => MediaEngineVideoGeometry.GetDisplayAspectRatio(Format(0, 576)));
    }

    [Fact]
    public void Visible_rect_is_the_whole_buffer_or_a_crop_inside_it()
    {
        Assert.Equal(new MediaEngineVisibleRect(0, 0, 1920, 1088), MediaEngineVideoGeometry.GetVisibleRect(Format(1920, 1088)));
        Assert.Equal(new MediaEngineVisibleRect(0, 4, 1920, 1080),
            MediaEngineVideoGeometry.GetVisibleRect(Format(1920, 1088, visibleY: 4, visibleWidth: 1920, visibleHeight: 1080)));
        // The crop must fit inside the buffer: 9 + 1080 = 1089 rows exceed the 1088 available,
        // while the offset of 4 above ends at 1084 and passes.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            MediaEngineVideoGeometry.GetVisibleRect(Format(1920, 1088, visibleY: 9, visibleWidth: 1920, visibleHeight: 1080)));
        // A visible width without a visible height is a half-set crop and is refused rather than
        // filled in from the buffer.
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            MediaEngineVideoGeometry.GetVisibleRect(Format(1920, 1088, visibleWidth: 1920)));
    }

    [Fact]
    public void Display_size_keeps_the_visible_height_and_derives_the_width()
    {
        var size = MediaEngineVideoGeometry.GetDisplaySize(
            Format(720, 576, 16, 9, visibleX: 8, visibleWidth: 704, visibleHeight: 576));
        // The visible height of 576 is kept and the width comes from the 16:9 ratio, 576 * 16 / 9
        // = 1024, so the 704-pixel crop width does not enter the result.
        Assert.Equal(new MediaEngineDisplaySize(1024, 576), size);
        // Without a reported aspect, the visible crop's shape is shown, not the padded buffer's.
        Assert.Equal(new MediaEngineDisplaySize(1920, 1080),
            MediaEngineVideoGeometry.GetDisplaySize(Format(1920, 1088, visibleY: 4, visibleWidth: 1920, visibleHeight: 1080)));
    }
}
