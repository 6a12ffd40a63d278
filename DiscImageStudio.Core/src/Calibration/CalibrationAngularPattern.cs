namespace DiscImageStudio.Core.Calibration;

/// <summary>
/// Ring-and-sector calibration artwork: eight rings, a spoke cross and, for
/// the swept reference artwork, two swept sectors.
/// </summary>
internal sealed class CalibrationAngularPattern
{
    /// <summary>
    /// Ring centres as fractions of the span, in ascending order, which Sample's early break relies
    /// on.
    /// </summary>
    private static readonly double[] Stations = { 0.05, 0.13, 0.27, 0.395, 0.58, 0.68, 0.86, 0.95 };
    /// <summary>
    /// Widths are for a 34 mm span and scale linearly; a 17 mm span turns 1 into 0.5 mm.
    /// </summary>
    private static readonly double[] WidthsAt34Mm = { 0.65, 1, 0.8, 0.65, 1, 0.8, 0.65, 1 };

        private readonly double[] _inkStart2;
        private readonly double[] _inkEnd2;
        private readonly double[] _marginStart2;
        private readonly double[] _marginEnd2;
    private readonly double _sweepRate;
    private readonly double _crossHalfWidth;
    private readonly bool _drawSector;

    public IReadOnlyList<CalibrationRing> Rings { get; }

    /// <summary>
    /// Sector sweep angle at a radius; zero outside the two swept ring pairs.
    /// </summary>
    public double SectorAngle(double radius) =>
        radius >= Rings[1].RadiusMm && radius <= Rings[2].RadiusMm
            ? Sweep(radius, 1)
            : radius >= Rings[5].RadiusMm && radius <= Rings[6].RadiusMm
                ? Sweep(radius, 5) : 0;

    private double Sweep(double radius, int first)
    {
        var a = Rings[first].RadiusMm;
        var b = Rings[first + 1].RadiusMm;
        // The angle is zero midway between the rings and grows with the squared distance, reaching
        // rate·(b − a)/4 at either ring.
        var distance = radius - (a + b) / 2;
        return _sweepRate * distance * distance / (b - a);
    }

    public CalibrationAngularPattern(
        double inner, double outer, double radiansPerMm, double crossWidth,
        CalibrationArtwork artwork)
    {
        var span = outer - inner;
        _sweepRate = 0.012 * radiansPerMm;
        _crossHalfWidth = crossWidth / 2;
        _drawSector = artwork == CalibrationArtwork.SweptReference;

        var rings = Stations.Select((position, i) => new CalibrationRing(
            i,
            inner + span * position,
            WidthsAt34Mm[i] * span / 34)).ToArray();
        Rings = Array.AsReadOnly(rings);
        // Bounds are squared so Sample compares radius2 without a square root. The ±0.68 width
        // margin leaves white clearance around the ±0.5 width ink.
        _inkStart2 = rings.Select(r => Square(r.InnerRadiusMm)).ToArray();
        _inkEnd2 = rings.Select(r => Square(r.RadiusMm + 0.5 * r.WidthMm)).ToArray();
        _marginStart2 = rings.Select(r =>
            Square(r.RadiusMm - 0.68 * r.WidthMm)).ToArray();
        _marginEnd2 = rings.Select(r =>
            Square(r.RadiusMm + 0.68 * r.WidthMm)).ToArray();
    }

    /// <summary>
    /// Sample using the squared radius instead of the radius.
    /// </summary>
    public byte Sample(double x, double y, double radius2)
    {
        var onCross = Math.Min(Math.Abs(x), Math.Abs(y)) <= _crossHalfWidth;

        for (var i = 0; i < _marginEnd2.Length; i++)
        {
            if (radius2 > _marginEnd2[i]) continue;
            // Later rings lie further out, so none can match once the radius is inside this margin
            // start.
            if (radius2 < _marginStart2[i]) break;
            return radius2 >= _inkStart2[i] && radius2 <= _inkEnd2[i] || onCross ? (byte)0 : (byte)255;
        }

        if (!_drawSector)
            return onCross ? (byte)0 : (byte)255;

        var radius = Math.Sqrt(radius2);
        var angle = SectorAngle(radius);

        var rotatedX = x;
        if (angle != 0)
        {
            var (sin, cos) = Math.SinCos(angle);
            rotatedX = x * cos + y * sin;
        }
        // Here rotatedX = r·cos(θ − angle), so black is the 120° wedge within 60° of the swept
        // angle, and the cross inverts it.
        return rotatedX >= 0.5 * radius ^ onCross ? (byte)0 : (byte)255;
    }

    internal static double Square(double r) => r * r;
}
