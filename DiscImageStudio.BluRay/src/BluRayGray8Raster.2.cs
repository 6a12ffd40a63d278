/*
 * Holds an immutable 8-bit grayscale image and samples it at disc-local millimetre coordinates.
 * The disc centre sits at the image centre and y points up; any point off the image reads as 255.
 * SampleDiscPoint scales the image so its longer side spans the outer diameter.
 * SampleWithTravelMargin also returns, in travelMm, how far a point moving along a tangent with
 * bounded curvature can go before it may reach a different pixel or the image edge, after each
 * edge distance is shrunk by a margin.
 */
using System;

namespace DiscImageStudio.BluRay;

public sealed class BluRayGray8Raster
{
    private readonly byte[] _pixels;

    public BluRayGray8Raster(int width, int height, ReadOnlySpan<byte> pixels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // Multiplying as long keeps large dimensions from wrapping around before the size check.
        long expectedLength = (long)width * height;
        if (expectedLength > int.MaxValue) throw new ArgumentOutOfRangeException(nameof(width), "Raster dimensions are too large.");
        if (pixels.Length != expectedLength) throw new ArgumentException("A Gray8 raster needs exactly width × height bytes.", nameof(pixels));
        Width = width;
        Height = height;
        // Copies the span, so later changes to the caller's buffer do not reach the raster.
        _pixels = pixels.ToArray();
    }

    public int Width { get; }
    public int Height { get; }
    public ReadOnlySpan<byte> Pixels => _pixels;

    /// <summary>Samples a disc-local point in millimetres; the image edge is the outer radius.</summary>
    public byte SampleDiscPoint(double xMm, double yMm, double outerRadiusMm)
    {
        if (!double.IsFinite(xMm)) throw new ArgumentOutOfRangeException(nameof(xMm));
        if (!double.IsFinite(yMm)) throw new ArgumentOutOfRangeException(nameof(yMm));
        if (!double.IsFinite(outerRadiusMm) || outerRadiusMm <= 0) throw new ArgumentOutOfRangeException(nameof(outerRadiusMm));
        // For example, a 1000×800 image with a 58 mm outer radius gives 1000 / 116 ≈ 8.62 px/mm,
        // so the shorter side does not cover the full diameter.
        double pixelsPerMm = Math.Max(Width, Height) / (2.0 * outerRadiusMm);
        return SampleWithScale(xMm, yMm, pixelsPerMm);
    }

    internal byte SampleWithScale(double xMm, double yMm, double scale)
    {
        double px = (Width / 2.0) + xMm * scale;
        // Image rows grow downward, so yMm is subtracted; (0, 0) lands at (Width/2, Height/2).
        double pyTop = (Height / 2.0) - yMm * scale;
        if (px < 0 || pyTop < 0 || px >= Width || pyTop >= Height) return 255;
        // Both coordinates are non-negative here, so the int casts floor them to the containing
        // pixel.
        return _pixels[((int)pyTop * Width) + (int)px];
    }

    internal byte SampleWithTravelMargin(
        double xMm,
        double yMm,
        double scale,
        double tangentX,
        double tangentY,
        double curvatureBound,
        double marginMm,
        double tangentMargin,
        out double travelMm)
    {
        double pixelX = (Width / 2.0) + xMm * scale;
        double pixelY = (Height / 2.0) - yMm * scale;
        // Flips the tangent into image orientation to match pixelY.
        tangentY = -tangentY;
        if (pixelX < 0 || pixelY < 0 || pixelX >= Width || pixelY >= Height)
        {
            travelMm = 0;
            // Off the image, each violated side gives the distance the point needs to travel back
            // inward, and the largest of these is kept.
            if (pixelX < 0) travelMm = Math.Max(travelMm, SafeTravel(-pixelX / scale - marginMm, tangentX + tangentMargin, curvatureBound));
            if (pixelX >= Width) travelMm = Math.Max(travelMm, SafeTravel((pixelX - Width) / scale - marginMm, -tangentX + tangentMargin, curvatureBound));
            if (pixelY < 0) travelMm = Math.Max(travelMm, SafeTravel(-pixelY / scale - marginMm, tangentY + tangentMargin, curvatureBound));
            if (pixelY >= Height) travelMm = Math.Max(travelMm, SafeTravel((pixelY - Height) / scale - marginMm, -tangentY + tangentMargin, curvatureBound));
            return 255;
        }

        int x0 = (int)pixelX;
        int y0 = (int)pixelY;
        // These are the millimetre distances from the point to the left, right, top and bottom
        // edges of its pixel, each reduced by the margin.
        double xLow = (pixelX - x0) / scale - marginMm;
        double xHigh = (x0 + 1.0 - pixelX) / scale - marginMm;
        double yLow = (pixelY - y0) / scale - marginMm;
        double yHigh = (y0 + 1.0 - pixelY) / scale - marginMm;
        // Within the margin of any edge, the pixel is still returned but with no guaranteed
        // travel.
        if (xLow <= 0 || xHigh <= 0 || yLow <= 0 || yHigh <= 0)
        {
            travelMm = 0;
            return _pixels[(y0 * Width) + x0];
        }
        // Conservative single-interval parabola: the steepest grayscale channel
        // intensity must be slower than the remaining bin minus motion margins.
        travelMm = Math.Min(
            Math.Min(SafeTravel(xLow, -tangentX + tangentMargin, curvatureBound), SafeTravel(xHigh, tangentX + tangentMargin, curvatureBound)),
            Math.Min(SafeTravel(yLow, -tangentY + tangentMargin, curvatureBound), SafeTravel(yHigh, tangentY + tangentMargin, curvatureBound)));
        return _pixels[(y0 * Width) + x0];
    }

    private static double SafeTravel(double edgeDistance, double tangent, double curvatureBound)
    {
        if (edgeDistance <= 0) return 0;
        // For example, tangent 1, curvature 0.5 and edge 1 give a discriminant of √3 ≈ 1.732 and t
        // = 2 / 2.732 ≈ 0.732; check: 0.5 × 0.536 + 0.732 = 1.
        double discriminant = Math.Sqrt(tangent * tangent + 4 * curvatureBound * edgeDistance);
        // Numerically stable positive root of b t^2 + a t = edgeDistance.
        return tangent >= 0 ? 2 * edgeDistance / (discriminant + tangent) : (discriminant - tangent) / (2 * curvatureBound);
    }
}
