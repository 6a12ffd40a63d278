/*
 * Turns a square rectified photo into a function from disc millimetres to RGB colour and passes
 * it, with the target and optional preferred angle, to the calibration clock reader. Pixels are
 * copied out once, and each sample bilinearly blends four neighbours.
 */
using System.Numerics;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DiscImageStudio.Core;
using DiscImageStudio.Core.Calibration;

namespace DiscImageStudio.Services;

/// <summary>Adapts a rectified square photograph into a millimetre-space colour sampler,
/// scaled by the generated canvas radius, and hands it to the calibration clock reader.</summary>
internal static class CalibrationClockPhotoReader
{
    public static CalibrationClockResult Read(BitmapSource rectified,
        double canvasRadiusMm, CalibrationTarget target, double? preferredAngleDegrees,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        return CalibrationClockReader.Read(target, canvasRadiusMm,
            CreateSampler(rectified, canvasRadiusMm), preferredAngleDegrees, token);
    }

    /// <summary>
    /// Non-square photos are rejected, and other pixel formats are converted to Bgra32 so the byte
    /// layout is fixed.
    /// </summary>
    internal static Func<double, double, Vector3> CreateSampler(
        BitmapSource rectified, double canvasRadiusMm)
    {
        if (rectified.PixelWidth != rectified.PixelHeight)
            throw DiagnosticMessage.Argument($"时钟标尺需要矫正后的正方形照片。", nameof(rectified));
        var source = rectified.Format == PixelFormats.Bgra32 ? rectified
            : new FormatConvertedBitmap(rectified, PixelFormats.Bgra32, null, 0);
        var size = source.PixelWidth;
        var pixels = new byte[checked(size * size * 4)];
        source.CopyPixels(pixels, size * 4, 0);
        // The origin lands on the middle pixel centre, and the canvas diameter spans the full
        // width; for example, 1001 pixels and a 60 mm radius give centre 500 at about 8.34 pixels
        // per mm. Positive yMm moves down the image.
        var center = (size - 1) / 2d;
        var scale = size / (2 * canvasRadiusMm);

        Vector3 Rgb(int offset) => new(pixels[offset + 2], pixels[offset + 1], pixels[offset]);
        return (xMm, yMm) =>
        {
            var px = center + xMm * scale;
            var py = center + yMm * scale;
            var left = (int)Math.Floor(px);
            var top = (int)Math.Floor(py);
            // The unsigned casts reject negative indices and the last row or column in one test,
            // because bilinear lookup needs the pixel to the right and below; such points return
            // black.
            if ((uint)left >= (uint)(size - 1) || (uint)top >= (uint)(size - 1)) return Vector3.Zero;
            var a = 4 * (top * size + left);
            var b = a + 4 * size;
            var fraction = (float)(px - left);
            var verticalFraction = (float)(py - top);
            // The result is blended horizontally on both rows, then vertically, and scaled to the
            // 0–1 range.
            return Vector3.Lerp(Vector3.Lerp(Rgb(a), Rgb(a + 4), fraction),
                Vector3.Lerp(Rgb(b), Rgb(b + 4), fraction),
                verticalFraction) * (1f / 255);
        };
    }
}
