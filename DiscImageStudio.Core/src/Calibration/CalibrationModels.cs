/*
 * Holds the data for a disc scanline calibration: the disc kind, the geometry and spacing recorded
 * for a generated pattern, the cell sizes used to print it, and the stepped arc painted by an
 * active cell. CalibrationParameters derives a uniform-density track length and the radii bounding
 * the drawable sector range, and it rejects inconsistent combinations before reuse. The drawing
 * radii come from CalibrationGeometry, which is given the whole parameter record.
 * CalibrationArcShape gives both a polygon outline and a point test for the same three-tier band.
 */
#nullable enable

using System;
using System.Text.Json.Serialization;

namespace DiscImageStudio.Core.Calibration;

/// <summary>Physical disc format used by the scanline calibration workflow.</summary>
public enum CalibrationDiscKind
{
    Cd,
    Dvd,
    BluRay
}

/// <summary>Concrete geometry and physical spacing recorded when a pattern was generated.</summary>
public sealed record CalibrationParameters(
    CalibrationDiscKind Kind,
    double InnerRadiusMm,
    double OuterRadiusMm,
    long Sectors,
    double LinearDensity,
    double PitchLinear = 0,
    double PitchQuadratic = 0,
    double PitchCubic = 0,
    bool BluRayInvertMapping = false,
    long DrawingStartSector = 0L,
    DateTimeOffset? BluRayIsoTimestamp = null,
    long DrawingEndSectorExclusive = 0L)
{
    /// <summary>DVD channel bits per 2048-byte user sector.</summary>
    public const int DvdChannelBitsPerSector = 38_688;

    /// <summary>Sectors per 64 KiB Blu-ray cluster.</summary>
    public const int BluRaySectorsPerCluster = 32;

    /// <summary>Channel bits per Blu-ray recording unit (one cluster plus linking frames).</summary>
    public const int BluRayChannelBitsPerRecordingUnit = 962_136;

    /// <summary>Known BD-ROM channel-bit length.</summary>
    public const double BluRayChannelBitLengthNm = 74.5;

    /// <summary>Uniform-density track length between the recorded radii, in millimetres.</summary>
    [JsonIgnore]
    public double TrackLengthMm => Kind switch
    {
        CalibrationDiscKind.Cd => Sectors / 75.0 * LinearDensity,
        CalibrationDiscKind.Dvd => Sectors * (double)DvdChannelBitsPerSector * LinearDensity * 1e-6,
        CalibrationDiscKind.BluRay => Sectors / (double)BluRaySectorsPerCluster * BluRayChannelBitsPerRecordingUnit * LinearDensity * 1e-6,
        _ => double.NaN
    };

    /// <summary>
    /// Turns the start sector into a fraction of the disc and asks CalibrationGeometry for the
    /// radius at that point. For example, 1000 sectors with start 250 gives progress 0.25. A start
    /// of zero means the recorded inner radius is used without any geometry lookup.
    /// </summary>
    [JsonIgnore]
    public double DrawingInnerRadiusMm => DrawingStartSector != 0
        ? new CalibrationGeometry(this).AtProgress(DrawingStartSector / (double)Sectors).RadiusMm
        : InnerRadiusMm;

    /// <summary>
    /// Zero here means the range is unset, not sector zero, so the drawing runs out to the recorded
    /// outer radius. Any other value is mapped through its progress fraction in the same way as the
    /// start.
    /// </summary>
    [JsonIgnore]
    public double DrawingOuterRadiusMm => DrawingEndSectorExclusive != 0
        ? new CalibrationGeometry(this).AtProgress(DrawingEndSectorExclusive / (double)Sectors).RadiusMm
        : OuterRadiusMm;

    /// <summary>Defensive validation used at API boundaries and before reusing recorded parameters.</summary>
    public void Validate()
    {
        // The track must be longer than the radial span, and 2·L/(R²−r²) must be finite. This
        // keeps the density term derived from these values usable. For example, a CD with 330000
        // sectors at 1200 mm/s gives 330000/75·1200 = 5 280 000 mm.
        if (!Enum.IsDefined(Kind) || Sectors <= 0 || !double.IsFinite(InnerRadiusMm)
            || !double.IsFinite(OuterRadiusMm) || InnerRadiusMm <= 0 || OuterRadiusMm <= InnerRadiusMm
            || !double.IsFinite(LinearDensity) || LinearDensity <= 0
            || !double.IsFinite(TrackLengthMm) || TrackLengthMm <= OuterRadiusMm - InnerRadiusMm
            || !double.IsFinite(OuterRadiusMm * OuterRadiusMm)
            || !double.IsFinite(2 * TrackLengthMm / (OuterRadiusMm * OuterRadiusMm - InnerRadiusMm * InnerRadiusMm)))
        {
            throw new ArgumentException("标定参数无效：请检查盘片类型、内外半径、扇区数和线速度／位长。");
        }
        // The coefficients are checked for every disc kind first. Only then does the next check
        // reject nonzero coefficients on anything other than DVD.
        DvdTrackGeometry.ValidatePitchCoefficients(PitchLinear, PitchQuadratic, PitchCubic);
        if (Kind != CalibrationDiscKind.Dvd && (PitchLinear != 0 || PitchQuadratic != 0 || PitchCubic != 0))
        {
            throw new ArgumentException("三次轨距参数仅适用于 DVD。");
        }
        // The start must lie in [0, Sectors). The end is either 0 (unset) or lies in (start,
        // Sectors], so 64 sectors with start 32 and end 32 fails. CD and DVD must leave every
        // Blu-ray-only field at its default.
        if (DrawingStartSector < 0 || DrawingStartSector >= Sectors
            || DrawingEndSectorExclusive < 0 || DrawingEndSectorExclusive > Sectors
            || (DrawingEndSectorExclusive != 0 && DrawingEndSectorExclusive <= DrawingStartSector)
            || (Kind != CalibrationDiscKind.BluRay && (DrawingStartSector != 0 || DrawingEndSectorExclusive != 0
                || BluRayInvertMapping || BluRayIsoTimestamp.HasValue)))
        {
            throw new ArgumentException("标定图案的可绘制扇区范围无效。");
        }
        // The range must be made of whole 32-sector clusters, so 100 sectors fails because 100 %
        // 32 = 4. The bit length is compared for exact equality with 74.5.
        if (Kind == CalibrationDiscKind.BluRay
            && (Sectors > uint.MaxValue || Sectors % BluRaySectorsPerCluster != 0
                || DrawingStartSector % BluRaySectorsPerCluster != 0
                || DrawingEndSectorExclusive % BluRaySectorsPerCluster != 0
                || LinearDensity != BluRayChannelBitLengthNm || OuterRadiusMm > 60))
        {
            throw new ArgumentException("蓝光标定需要完整的 32 扇区簇、74.5 nm 位长和不超过 60 mm 的外半径。");
        }
    }
}

/// <summary>Print-friendly cell-size choices. The first striped calibration pattern uses 8/4/2 mm.</summary>
public sealed record CalibrationPatternOptions(
    double LargeCellMm = 8,
    double MediumCellMm = 4,
    double SmallCellMm = 2,
    double SectorGapMm = 1)
{
    /// <summary>
    /// Cell sizes must descend strictly, with small at least 0.25 and large at most 100. The gap
    /// must lie in (0, 10], so the defaults 8/4/2/1 pass.
    /// </summary>
    public void Validate()
    {
        if (!double.IsFinite(LargeCellMm) || !double.IsFinite(MediumCellMm)
            || !double.IsFinite(SmallCellMm) || !double.IsFinite(SectorGapMm)
            || SmallCellMm < 0.25 || MediumCellMm <= SmallCellMm || LargeCellMm <= MediumCellMm
            || LargeCellMm > 100 || SectorGapMm <= 0 || SectorGapMm > 10)
        {
            throw new ArgumentException("标定记录中的兼容图案选项无效，请重新创建标定图案。");
        }
    }
}

/// <summary>Inclusive radial and azimuth band painted by an active pit-alignment calibration cell.</summary>
public sealed record CalibrationArcShape(double CenterRadiusMm, double ThicknessMm)
{
    /// <summary>
    /// Traces the outline of the same three tiers that Contains tests. The inner tier runs from
    /// −T/2 to −0.19T at −157° to −128°, the middle tier up to +0.16T at −162° to −115°, and the
    /// outer tier up to +T/2 at −169° to −99°.
    /// </summary>
    internal (double Radius, double Degrees)[] PolarCorners => new[]
    {
        (CenterRadiusMm - ThicknessMm / 2, -157d),
        (CenterRadiusMm - ThicknessMm / 2, -128d),
        (CenterRadiusMm - ThicknessMm * 0.19, -128d),
        (CenterRadiusMm - ThicknessMm * 0.19, -115d),
        (CenterRadiusMm + ThicknessMm * 0.16, -115d),
        (CenterRadiusMm + ThicknessMm * 0.16, -99d),
        (CenterRadiusMm + ThicknessMm / 2, -99d),
        (CenterRadiusMm + ThicknessMm / 2, -169d),
        (CenterRadiusMm + ThicknessMm * 0.16, -169d),
        (CenterRadiusMm + ThicknessMm * 0.16, -162d),
        (CenterRadiusMm - ThicknessMm * 0.19, -162d),
        (CenterRadiusMm - ThicknessMm * 0.19, -157d)
    };

    /// <summary>
    /// Every bound is inclusive, and a radius exactly on a tier boundary belongs to the outer tier.
    /// With center 30 and thickness 2, radius 29.5 falls in the inner tier (29 to 29.62), so −140°
    /// is inside and −160° is not.
    /// </summary>
    internal bool Contains(double radius, double degrees)
    {
        if (radius < CenterRadiusMm - ThicknessMm / 2 || radius > CenterRadiusMm + ThicknessMm / 2)
        {
            return false;
        }
        var (minimum, maximum) = radius < CenterRadiusMm - ThicknessMm * 0.19 ? (-157d, -128d)
            : radius < CenterRadiusMm + ThicknessMm * 0.16 ? (-162d, -115d)
            : (-169d, -99d);
        return degrees >= minimum && degrees <= maximum;
    }

    /// <summary>
    /// Converts degrees to radians and applies cos and sin. For example, radius 10 at −90° gives
    /// roughly (0, −10).
    /// </summary>
    internal static CalibrationPoint ToPoint(double radius, double degrees)
    {
        var radians = degrees * Math.PI / 180;
        return new CalibrationPoint(radius * Math.Cos(radians), radius * Math.Sin(radians));
    }
}
