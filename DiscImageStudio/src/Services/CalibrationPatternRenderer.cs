/*
 * Renders calibration targets into 8-bit grayscale WPF bitmaps and saves bitmaps as PNG files.
 * Render draws a preview on a square canvas that spans twice canvasRadius, sampling each pixel
 * centre in millimetres, either directly, through an inverse mapping built from measured
 * parameters and rotation, or through a procedural clock-ruler shader. RenderEncodingImage builds
 * the encoding image at a size chosen by schema version, either sampling the target or masking a
 * stored reference pattern. Both fill rows in parallel, honour cancellation, and freeze the result
 * so other threads can use it.
 */
using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DiscImageStudio.Core;
using DiscImageStudio.Core.Calibration;

namespace DiscImageStudio.Services;

internal static class CalibrationPatternRenderer
{
    /// <summary>
    /// Side length for schema version 14 and later; 8192 squared is 64 MiB of Gray8 pixels.
    /// </summary>
    internal const int HighResolutionSize = 8192;

    internal static BitmapSource Render(CalibrationTarget target, double canvasRadius, int size,
        CalibrationParameters? actual = null, double rotation = 0,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // With measured parameters, each canvas point is mapped back into the target's drawing
        // coordinates, showing where the designed pattern lands on the real disc.
        Func<CalibrationPoint, CalibrationPoint>? inverse =
            actual is null ? null : target.CreateInverseMapping(actual, rotation);
        CalibrationParameters bounds = actual ?? target.Parameters;
        // checked makes an oversized side throw instead of wrapping; 46341 squared already exceeds
        // int.MaxValue.
        byte[] pixels = new byte[checked(size * size)];
        // Example: canvasRadius 60 at size 1200 gives 0.1 mm per pixel, so pixel 0's centre sits
        // at -59.95 mm.
        double pixelMm = 2 * canvasRadius / size;
        Func<double, double, double, byte>? clock = target.HasClockRuler ? ClockRulerPreview(bounds, rotation, pixelMm) : null;
        System.Threading.Tasks.Parallel.For(0, size, new System.Threading.Tasks.ParallelOptions { CancellationToken = cancellationToken }, y =>
        {
            double yMm = (y + 0.5) * pixelMm - canvasRadius;
            for (int x = 0; x < size; x++)
            {
                double xMm = (x + 0.5) * pixelMm - canvasRadius;
                double squaredRadius = xMm * xMm + yMm * yMm;
                byte value = 255;
                // The 1e-10 slack keeps pixels exactly on either radius inside the ring despite
                // rounding; pixels outside stay white.
                if (squaredRadius >= bounds.InnerRadiusMm * bounds.InnerRadiusMm - 1e-10 &&
                    squaredRadius <= bounds.OuterRadiusMm * bounds.OuterRadiusMm + 1e-10)
                {
                    if (clock is not null)
                        value = clock(xMm, yMm, squaredRadius);
                    else if (inverse is null)
                        value = BinaryGrayscale.Quantize(target.Sample(xMm, yMm));
                    else if (inverse(new CalibrationPoint(xMm, yMm)) is { } drawing)
                        value = BinaryGrayscale.Quantize(target.Sample(drawing.X, drawing.Y));
                }
                // Each iteration writes only its own row, so the shared array needs no locking.
                pixels[y * size + x] = value;
            }
        });
        BitmapSource bitmap = BitmapSource.Create(size, size, 96, 96, PixelFormats.Gray8, null, pixels, size);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Precomputes ring phases and station bands once and returns a per-pixel shader taking x, y
    /// and squared radius in millimetres; rings sit at whole multiples of spacing.
    /// </summary>
    private static Func<double, double, double, byte>? ClockRulerPreview(CalibrationParameters disc, double rotation, double pixelMm)
    {
        // A radius maps to the fraction (r² − inner²) / squaredRange, 0 at the inner edge and 1 at
        // the outer; R inverts this.
        double inner = disc.InnerRadiusMm, squaredRange = disc.OuterRadiusMm * disc.OuterRadiusMm - inner * inner;
        double period = CalibrationClockRulerPattern.PeriodLengthMm(disc), spacing = period / (2 * Math.PI);
        double radialCoefficient = 2 * disc.TrackLengthMm / squaredRange, angularCoefficient = disc.TrackLengthMm / period;
        (double Low, double High, double ExactLow, double ExactHigh)[] bands = CalibrationClockRulerPattern.Stations
            .Select(fraction =>
            {
                static double R(double q, double inner, double squaredRange) => Math.Sqrt(inner * inner + q * squaredRange);
                // Each station gets a narrow band (±0.006 in fraction) inside a wider one
                // (±0.0095).
                return (R(fraction - .006, inner, squaredRange), R(fraction + .006, inner, squaredRange), R(fraction - .0095, inner, squaredRange), R(fraction + .0095, inner, squaredRange));
            }).ToArray();
        // Enough rings to reach the outer radius; phases[0] stays unused.
        int maxOrder = (int)Math.Ceiling(disc.OuterRadiusMm / spacing);
        double[] phases = new double[maxOrder + 1];
        for (int order = 1; order <= maxOrder; order++)
        {
            double radius = order * spacing;
            double fraction = (radius * radius - inner * inner) / squaredRange;
            phases[order] = Math.IEEERemainder(2 * Math.PI * angularCoefficient * fraction -
                order * radialCoefficient * (radius - inner), 2 * Math.PI);
        }
        // Ring width grows with pixel size so rings stay visible: 0.1 mm pixels give 0.11, 0.5 mm
        // pixels give 0.34.
        double sigma = Math.Max(.11, .68 * pixelMm);
        return (x, y, r2) =>
        {
            double r = Math.Sqrt(r2);
            int order = Math.Clamp((int)Math.Round(r / spacing), 0, maxOrder);
            double centered = (r - order * spacing) / sigma;
            // Base gray 164; at a ring centre an ink fraction of 1 gives 60, 0 gives 268, clamped
            // to 255 on return.
            double ink = 164;
            if (order > 0 && Math.Abs(centered) < 3)
            {
                double sampled = order * (Math.Atan2(y, x) - rotation) + phases[order];
                ink -= 208 * Math.Exp(-.5 * centered * centered) * (CalibrationClockRulerPattern.PilotInkFraction(sampled) - .5);
            }
            double Coverage(double low, double high)
            {
                // Share of the pixel's radial extent lying inside the band, which antialiases band
                // edges.
                double overlap = Math.Min(r + pixelMm / 2, high) - Math.Max(r - pixelMm / 2, low);
                return Math.Clamp(overlap / pixelMm, 0, 1);
            }
            foreach ((double low, double high, double exactLow, double exactHigh) in bands)
            {
                double exact = Coverage(exactLow, exactHigh);
                if (exact <= 0) continue;
                double erase = Coverage(low, high);
                // The wide band pushes toward near-white 251, then the narrow band toward 20,
                // leaving a dark line with light margins; only the first touched band applies.
                ink += exact * (251 - ink);
                ink += erase * (20 - ink);
                break;
            }
            return (byte)Math.Clamp((int)Math.Round(ink), 0, 255);
        };
    }

    internal static BitmapSource RenderEncodingImage(CalibrationTarget target,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Clock-ruler images are illustrative only and cannot serve as encoding images.
        if (target.HasClockRuler)
            throw new InvalidOperationException("时钟尺预览是示意图。请从标定页生成 CD 音轨或直接刻录。");
        int size = target.SchemaVersion >= 14 ? HighResolutionSize : 2400;
        // Schema 6 keeps the stored reference pixels and only whitens pixels outside the drawing
        // ring.
        bool originalPng = target.SchemaVersion == 6;
        byte[] pixels = originalPng ? CalibrationReferencePattern.ReadGrayPixels() : new byte[size * size];
        CalibrationParameters disc = target.Parameters;
        // For CD at 2400 pixels the centre is 1199.5 and scale outer/1199.5, so the first and last
        // pixel centres land exactly on ±outer radius; DVD uses 1200 and outer/1200.
        double center = disc.Kind == CalibrationDiscKind.Dvd ? size / 2d : (size - 1) / 2d;
        double scale = disc.OuterRadiusMm / (disc.Kind == CalibrationDiscKind.Cd ? (size - 1) / 2d : size / 2d);
        double innerSquared = target.DrawingInnerRadiusMm * target.DrawingInnerRadiusMm, outerSquared = target.DrawingOuterRadiusMm * target.DrawingOuterRadiusMm;
        System.Threading.Tasks.Parallel.For(0, size, new System.Threading.Tasks.ParallelOptions { CancellationToken = cancellationToken }, y =>
        {
            double yMm = (y - center) * scale;
            for (int x = 0; x < size; x++)
            {
                double xMm = (x - center) * scale;
                double squaredRadius = xMm * xMm + yMm * yMm;
                if (!originalPng)
                    pixels[y * size + x] = target.Sample(xMm, yMm);
                else if (squaredRadius < innerSquared - 1e-10 || squaredRadius > outerSquared + 1e-10)
                    pixels[y * size + x] = 255;
            }
        });
        BitmapSource bitmap = BitmapSource.Create(size, size, 96, 96, PixelFormats.Gray8, null, pixels, size);
        bitmap.Freeze();
        return bitmap;
    }

    internal static void SavePng(BitmapSource image, string path)
    {
        PngBitmapEncoder encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(image));
        // FileMode.Create overwrites an existing file.
        using var stream = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None);
        encoder.Save(stream);
    }
}
