/*
 * Splits a drawing aperture into address bands given as thousandths of its length, and maps each
 * band to a sector range aligned to whole units, where a unit is one sector on DVD and one cluster
 * on Blu-ray. Supports gates which disc parameters can use the pattern, and SupportsAngleSweep
 * adds radial-width checks for the alternating band set. ForVersion picks the band set by schema
 * version, and SectorRanges turns it into sector ranges. AddressRings places a target's bands
 * radially through the geometry's progress-to-radius mapping.
 */
namespace DiscImageStudio.Core.Calibration;

public sealed record CalibrationWideBandIntervals(
    double?[] SegmentWidthsMm,
    double?[] InnerEdgeSpacingsMm,
    double?[] PredictedInnerEdgeSpacingsMm);

public readonly record struct CalibrationAddressBand(int StartPermille, int EndPermille)
{
    public double StartProgress => StartPermille / 1000d;
    public double EndProgress => EndPermille / 1000d;
    /// <summary>Rounds each bound up, so adjacent bands share no unit.</summary>
    public (long Start, long End) ByteRange(long totalBytes) => UnitRange(totalBytes);
    /// <summary>
    /// Both bounds round up, and checked arithmetic throws OverflowException rather than wrapping.
    /// Example: 23 units with band (50, 78) gives start (1150+999)/1000 = 2 and end (1794+999)/1000
    /// = 2, which is an empty range.
    /// </summary>
    internal (long Start, long End) UnitRange(long units) => checked(((units * StartPermille + 999) / 1000,
        (units * EndPermille + 999) / 1000));
}

/// <summary>Pattern-specific sector ranges. Media logical geometry remains separate.</summary>
public static class CalibrationWideBandPattern
{
    public static IReadOnlyList<CalibrationAddressBand> Bands { get; } = Array.AsReadOnly(new[]
    {
        new CalibrationAddressBand(50, 78),
        new CalibrationAddressBand(280, 320),
        new CalibrationAddressBand(860, 920)
    });
    private static readonly IReadOnlyList<CalibrationAddressBand> AlternatingBands = Array.AsReadOnly(new[]
    {
        new CalibrationAddressBand(35, 170),
        new CalibrationAddressBand(305, 510),
        new CalibrationAddressBand(705, 955)
    });
    public static bool Supports(CalibrationParameters parameters)
    {
        // CD parameters are judged by the clock ruler pattern's rules instead.
        if (parameters.Kind == CalibrationDiscKind.Cd)
            return CalibrationClockRulerPattern.Supports(parameters);
        if (parameters.Kind is not (CalibrationDiscKind.Dvd or CalibrationDiscKind.BluRay)
            || parameters.Sectors <= 0 || parameters.Sectors > uint.MaxValue
            || parameters.OuterRadiusMm > 60) return false;
        long unit = parameters.Kind == CalibrationDiscKind.BluRay ? CalibrationParameters.BluRaySectorsPerCluster : 1;
        // An exclusive end of 0 means the drawing runs to the last sector of the disc.
        long end = parameters.DrawingEndSectorExclusive == 0 ? parameters.Sectors : parameters.DrawingEndSectorExclusive;
        long aperture = end - parameters.DrawingStartSector;
        // DVD sector counts must be multiples of 16, and Blu-ray counts whole clusters. The
        // aperture must hold at least 23 units and cover at least 30 percent of the disc.
        return parameters.Sectors % (parameters.Kind == CalibrationDiscKind.Dvd ? 16 : unit) == 0
            && parameters.DrawingStartSector % unit == 0
            && end % unit == 0
            && aperture / unit >= 23
            && aperture >= 0.3 * parameters.Sectors;
    }
    internal static IReadOnlyList<(long Start, long End)> SectorRanges(CalibrationParameters p,
        IReadOnlyList<CalibrationAddressBand> bands)
    {
        long unit = p.Kind == CalibrationDiscKind.BluRay ? CalibrationParameters.BluRaySectorsPerCluster : 1;
        long end = p.DrawingEndSectorExclusive == 0 ? p.Sectors : p.DrawingEndSectorExclusive;
        // Integer division drops any partial trailing unit, so ranges never reach past the
        // aperture.
        long units = (end - p.DrawingStartSector) / unit;
        return Array.AsReadOnly(bands.Select(band =>
        {
            var local = band.UnitRange(units);
            // Unit offsets are scaled back to sectors and shifted to the drawing start.
            return (p.DrawingStartSector + unit * local.Start, p.DrawingStartSector + unit * local.End);
        }).ToArray());
    }
    /// <summary>
    /// Schema 11 uses Bands, and schemas 12 and 13 use the alternating set. Any other version
    /// throws.
    /// </summary>
    internal static IReadOnlyList<CalibrationAddressBand> ForVersion(int schemaVersion) => schemaVersion switch
    {
        11 => Bands,
        12 or 13 => AlternatingBands,
        _ => throw new ArgumentOutOfRangeException(nameof(schemaVersion))
    };
    public static bool SupportsAngleSweep(CalibrationParameters p)
    {
        if (!Supports(p) || p.InnerRadiusMm < 7.5 || p.OuterRadiusMm > 60
            || p.OuterRadiusMm <= p.InnerRadiusMm) return false;
        double start = (double)p.DrawingStartSector / p.Sectors;
        // Start and width are fractions of the whole disc; an exclusive end of 0 means a width
        // running to 1.
        double width = (p.DrawingEndSectorExclusive == 0 ? 1 : (double)p.DrawingEndSectorExclusive / p.Sectors) - start;
        double inner = p.InnerRadiusMm * p.InnerRadiusMm;
        double area = p.OuterRadiusMm * p.OuterRadiusMm - inner;
        // Track length divided by the mean circumference approximates the number of turns. The
        // aperture needs at least 300 turns, and the whole track at most 300000.
        double track = p.TrackLengthMm / (Math.PI * (p.InnerRadiusMm + p.OuterRadiusMm));
        if (!double.IsFinite(track) || track * width < 300 || track > 300000) return false;
        foreach (var band in AlternatingBands)
        {
            // Radius is estimated by treating swept area as linear in progress. Each alternating
            // band must then span at least 4.15 mm radially.
            double a = Math.Sqrt(inner + area * (start + width * band.StartProgress));
            double b = Math.Sqrt(inner + area * (start + width * band.EndProgress));
            if (b - a < 4.15) return false;
        }
        return true;
    }

    /// <summary>The renderable and coded bands share radial positions, not sector counts.</summary>
    internal static IReadOnlyList<CalibrationRing> AddressRings(CalibrationTarget target,
        CalibrationGeometry geometry) => Array.AsReadOnly(
        target.WideAddressBands.Select((_, i) =>
        {
            var (start, end) = target.WideBandProgress(i);
            double inner = geometry.AtProgress(start).Item1, outer = geometry.AtProgress(end).Item1;
            // The ring is centred between the band's inner and outer radii, with its width equal
            // to their difference.
            return new CalibrationRing(i, (inner + outer) / 2, outer - inner);
        }).ToArray());
}
