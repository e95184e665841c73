/*
 * Turns a shared memory section holding 32-bit BGR pixels into WPF image sources: one method wraps
 * just the visible rectangle as an InteropBitmap, the other shows that bitmap at the display size
 * when it differs from the bitmap's pixel size.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Unbroken.ValtaLor.MediaEngine.Protocol;

namespace Unbroken.ValtaLor.MediaEngine.WindowsClient.Presentation;

internal static class VideoFrameImageSource
{
    public static InteropBitmap CreateVisibleBitmap(IntPtr mappingHandle, FormatChangedEvent format)
    {
        ArgumentNullException.ThrowIfNull(format);

        var visibleRect = MediaEngineVideoGeometry.GetVisibleRect(format);
        var bytesPerPixel = PixelFormats.Bgr32.BitsPerPixel / 8;
        // Byte offset of the visible rectangle's top-left pixel; e.g. X 8, Y 4, stride 7680 gives
        // 4×7680 + 8×4 = 30752. checked throws instead of wrapping on overflow.
        var offset = checked(visibleRect.Y * format.Stride + visibleRect.X * bytesPerPixel);
        return (InteropBitmap)Imaging.CreateBitmapSourceFromMemorySection(
            mappingHandle,
            visibleRect.Width,
            visibleRect.Height,
            PixelFormats.Bgr32,
            format.Stride,
            offset);
    }

    public static ImageSource Create(
        InteropBitmap bitmap,
        FormatChangedEvent format)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        ArgumentNullException.ThrowIfNull(format);

        var displaySize = MediaEngineVideoGeometry.GetDisplaySize(format);
        // Matching sizes need no scaling; otherwise the ImageDrawing stretches the bitmap into a
        // rectangle of the display size.
        if (AreClose(displaySize.Width, bitmap.PixelWidth)
            && AreClose(displaySize.Height, bitmap.PixelHeight))
        {
            return bitmap;
        }

        return new DrawingImage(new ImageDrawing(bitmap, new Rect(0, 0, displaySize.Width, displaySize.Height)));
    }

    private static bool AreClose(double left, double right)
    {
        // Tolerance is relative for magnitudes above 1 and an absolute 1e-12 below.
        var scale = Math.Max(1, Math.Max(Math.Abs(left), Math.Abs(right)));
        return Math.Abs(left - right) <= scale * 1e-12;
    }
}
