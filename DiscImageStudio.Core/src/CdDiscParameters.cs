namespace DiscImageStudio.Cd;

/// <summary>
/// CD disc geometry for one image: Sectors raw 2352-byte sectors spread over the area between
/// the inner and outer radius. ImageOuterRadiusMm is the radius a square preview image spans.
/// </summary>
public sealed record CdDiscParameters(
    long Sectors,
    double InnerRadiusMm,
    double OuterRadiusMm,
    double ImageOuterRadiusMm = 60.0)
{
    public const int RawSectorBytes = 2352;

    public void Validate()
    {
        if (Sectors <= 0)
            throw new ArgumentOutOfRangeException(nameof(Sectors), "CD sectors must be positive.");
        if (!double.IsFinite(InnerRadiusMm) || !double.IsFinite(OuterRadiusMm) || InnerRadiusMm <= 0 || OuterRadiusMm <= InnerRadiusMm)
            throw new ArgumentOutOfRangeException(nameof(OuterRadiusMm), "CD radii must satisfy 0 < inner < outer.");
        if (!double.IsFinite(ImageOuterRadiusMm) || ImageOuterRadiusMm < OuterRadiusMm)
            throw new ArgumentOutOfRangeException(nameof(ImageOuterRadiusMm), "The preview image must cover the outer radius.");
    }

    /// <summary>
    /// Constant linear velocity and constant pitch give every byte the same area, so the squared
    /// radius grows linearly with the byte offset.
    /// </summary>
    public double RadiusFromByte(long rawByteOffset)
    {
        double fraction = (double)rawByteOffset / (Sectors * (double)RawSectorBytes);
        return Math.Sqrt(InnerRadiusMm * InnerRadiusMm
            + (OuterRadiusMm * OuterRadiusMm - InnerRadiusMm * InnerRadiusMm) * fraction);
    }
}
