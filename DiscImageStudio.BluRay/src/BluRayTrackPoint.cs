namespace DiscImageStudio.BluRay;

/// <summary>A single physical-track position in recording polar coordinates.</summary>
/// <param name="Layer">Zero-based BD layer index.</param>
/// <param name="RadiusMm">Radius from the disc center, in millimeters.</param>
/// <param name="AngleRadians">Circumferential angle.</param>
public readonly record struct BluRayTrackPoint(
    int Layer,
    double RadiusMm,
    double AngleRadians)
{
    /// <summary>Cartesian X coordinate derived from the polar physical position.</summary>
    public double Xmm => RadiusMm * Math.Cos(AngleRadians);

    /// <summary>Cartesian Y coordinate derived from the polar physical position.</summary>
    public double Ymm => RadiusMm * Math.Sin(AngleRadians);
}
