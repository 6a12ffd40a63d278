/*
 * Holds a copied greyscale image and answers point queries in disc millimetres. The image centre
 * sits on the disc centre, y grows upward while raster rows grow downward, and anything outside
 * the image reads as 255. SampleDiscPoint sets the scale so the longer side spans the outer
 * diameter, then defers to SampleWithScale, which callers with a precomputed scale use directly.
 * SampleWithTravelMargin returns the same cell value plus a distance along the track that cannot
 * yet reach a cell edge, with SafeTravel working out that distance for each edge, so callers can
 * reuse one sample for many nearby points.
 */
namespace DiscImageStudio.BluRay;

/// <summary>Immutable 8-bit greyscale raster mapped over a centred Blu-ray disc.</summary>
public sealed class BluRayGray8Raster
{
    private readonly byte[] _pixels;

    /// <summary>Initialises a raster from a copy of the caller's row-major luminance bytes.</summary>
    public BluRayGray8Raster(int width, int height, ReadOnlySpan<byte> pixels)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // The product is taken in long so that dimensions whose product exceeds int.MaxValue are
        // rejected instead of wrapping; 50000 × 50000 is 2.5e9 and throws.
        long expectedLength = (long)width * height;
        if (expectedLength > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(width), "Raster dimensions are too large.");
        if (pixels.Length != expectedLength)
            throw new ArgumentException("A Gray8 raster needs exactly width × height bytes.", nameof(pixels));

        Width = width;
        Height = height;
        // Copying means later writes to the caller's buffer cannot change samples.
        _pixels = pixels.ToArray();
    }

    public int Width { get; }
    public int Height { get; }
    public ReadOnlySpan<byte> Pixels => _pixels;

    /// <summary>Nearest-neighbour sample with the raster's longer side spanning the disc's outer diameter.</summary>
    public byte SampleDiscPoint(double xMm, double yMm, double outerRadiusMm)
    {
        if (!double.IsFinite(xMm))
            throw new ArgumentOutOfRangeException(nameof(xMm));
        if (!double.IsFinite(yMm))
            throw new ArgumentOutOfRangeException(nameof(yMm));
        if (!double.IsFinite(outerRadiusMm) || outerRadiusMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(outerRadiusMm));

        // Pixels per millimetre: a 1000 × 800 raster with a 60 mm radius gives 1000 / 120 ≈ 8.33.
        double scale = Math.Max(Width, Height) / (2 * outerRadiusMm);
        return SampleWithScale(xMm, yMm, scale);
    }

    internal byte SampleWithScale(double xMm, double yMm, double scale)
    {
        // On that raster, (12, 6) mm gives sampleX = 500 + 100 = 600 and sampleY = 400 − 50 = 350,
        // with y subtracted because rows count downward; the byte read is index 350 × 1000 + 600.
        double sampleX = Width / 2.0 + xMm * scale;
        double sampleY = Height / 2.0 - yMm * scale;
        // Points off the raster read as 255; these checks also keep the int casts below
        // non-negative, so truncation equals flooring.
        if (sampleX < 0 || sampleY < 0 || sampleX >= Width || sampleY >= Height)
            return 255;

        int index = (int)sampleY * Width + (int)sampleX;
        return _pixels[index];
    }

    /// <summary>Samples one raster cell and returns a conservative travel distance before the spiral can leave it.</summary>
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
        double sampleX = Width / 2.0 + xMm * scale;
        double sampleY = Height / 2.0 - yMm * scale;
        // Flipped to raster orientation so a positive tangentY means moving toward larger row
        // numbers, like sampleY.
        tangentY = -tangentY;

        if (sampleX < 0 || sampleY < 0 || sampleX >= Width || sampleY >= Height)
        {
            travelMm = 0;
            if (sampleX < 0)
                travelMm = Math.Max(travelMm, SafeTravel(-sampleX / scale - marginMm, tangentX + tangentMargin, curvatureBound));
            if (sampleX >= Width)
                travelMm = Math.Max(travelMm, SafeTravel((sampleX - Width) / scale - marginMm, -tangentX + tangentMargin, curvatureBound));
            if (sampleY < 0)
                travelMm = Math.Max(travelMm, SafeTravel(-sampleY / scale - marginMm, tangentY + tangentMargin, curvatureBound));
            if (sampleY >= Height)
                travelMm = Math.Max(travelMm, SafeTravel((sampleY - Height) / scale - marginMm, -tangentY + tangentMargin, curvatureBound));
            return 255;
        }

        int left = (int)sampleX;
        int top = (int)sampleY;
        // Distances in millimetres from the sample to the cell's four edges, each reduced by
        // marginMm.
        double leftDistance = (sampleX - left) / scale - marginMm;
        double rightDistance = (left + 1 - sampleX) / scale - marginMm;
        double topDistance = (sampleY - top) / scale - marginMm;
        double bottomDistance = (top + 1 - sampleY) / scale - marginMm;

        // Within the margin of any edge no travel is guaranteed, so travelMm is 0 and the caller
        // must resample at its next point.
        if (leftDistance <= 0 || rightDistance <= 0 || topDistance <= 0 || bottomDistance <= 0)
        {
            travelMm = 0;
            return _pixels[top * Width + left];
        }

        // Each edge gets the tangent's rate of approach toward it plus tangentMargin; the smallest
        // travel is the first edge the track could reach.
        travelMm = Math.Min(
            Math.Min(
                SafeTravel(leftDistance, -tangentX + tangentMargin, curvatureBound),
                SafeTravel(rightDistance, tangentX + tangentMargin, curvatureBound)),
            Math.Min(
                SafeTravel(topDistance, -tangentY + tangentMargin, curvatureBound),
                SafeTravel(bottomDistance, tangentY + tangentMargin, curvatureBound)));
        return _pixels[top * Width + left];
    }

    /// <summary>
    /// Returns the smallest positive s with tangent·s + curvatureBound·s² = edgeDistance, the
    /// travel after which a path approaching the edge no faster than that bound could first reach
    /// it.
    /// </summary>
    private static double SafeTravel(double edgeDistance, double tangent, double curvatureBound)
    {
        if (edgeDistance <= 0)
            return 0;

        double discriminant = Math.Sqrt(tangent * tangent + 4 * curvatureBound * edgeDistance);
        // Both branches give the same root, each written to avoid subtracting close values for its
        // sign of tangent; distance 0.01, tangent 1 and bound 0.5 give sqrt(1.02) ≈ 1.00995 and
        // 0.02 / 2.00995 ≈ 0.00995.
        return tangent >= 0
            ? 2 * edgeDistance / (discriminant + tangent)
            : (discriminant - tangent) / (2 * curvatureBound);
    }
}
