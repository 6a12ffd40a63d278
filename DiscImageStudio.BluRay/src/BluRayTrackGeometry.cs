/*
 * Maps positions on one recording layer of a Blu-ray disc to polar points on a spiral track, and
 * maps points back to sectors. The constructor derives the track length from the sector count. It
 * then either hands all queries to a variable-pitch Core.DvdTrackGeometry, or finds by bisection
 * the constant radial growth per radian whose spiral length between the inner and outer radius
 * equals that track length. AtSector, AtLayerFraction and the four-lane AtSectorsFour turn an arc
 * length into a radius with Newton steps, and give an angle that falls from the start angle as the
 * radius grows. TryGetSectorAtPoint inverts this, and the pixel-reuse and four-lane properties
 * tell callers whether the faster sampling paths may be used.
 */
using System.Runtime.Intrinsics;

namespace DiscImageStudio.BluRay;

/// <summary>Continuous Blu-ray spiral geometry.</summary>
public sealed class BluRayTrackGeometry
{
    private readonly BluRayDiscParameters _disc;
    private readonly double _growth, _innerPrimitive, _angleOffset;
    private readonly Core.DvdTrackGeometry? _variablePitch;
    private readonly bool _variablePixelReuse;
    private readonly double _interpolationMargin, _interpolationTangentMargin, _interpolationCurvatureBound;
    public BluRayTrackGeometry(BluRayDiscParameters disc)
    {
        ArgumentNullException.ThrowIfNull(disc);
        disc.Validate();
        _disc = disc;
        // Sectors are turned into clusters, then into channel bits, then into nanometres; the
        // 1.0E-6 factor converts nanometres to millimetres.
        TrackLengthPerLayerMm = disc.TotalSectors / (double)BluRayDiscParameters.SectorsPerCluster * BluRayDiscParameters.ChannelBitsPerRecordingUnit * BluRayDiscParameters.ChannelBitLengthNm * 1.0E-6;
        // Only the remainder modulo 360 is kept, so 370 and 10 degrees give the same start angle;
        // a negative start angle stays negative.
        _angleOffset = disc.StartAngleDegrees % 360.0 * Math.PI / 180.0;
        if (disc.HasVariablePitch)
        {
            // In variable-pitch mode every position query is passed to this object and
            // _innerPrimitive stays zero; _growth is copied from it only for the pitch and
            // pixel-reuse properties.
            _variablePitch = Core.DvdTrackGeometry.Create(disc.InnerRadiusMm, disc.OuterRadiusMm, TrackLengthPerLayerMm, disc.PitchLinear, disc.PitchQuadratic, disc.PitchCubic);
            _growth = _variablePitch.RadialGrowthPerRadianMm;
            double curvatureBound = 0.0;
            // The reuse flag and both margins are filled in by the variable geometry; the
            // curvature bound it reports is halved before PixelReuseCurvatureBound exposes it.
            _variablePixelReuse = _variablePitch.TryGetFastSamplingBounds(ref _interpolationMargin, ref _interpolationTangentMargin, ref curvatureBound);
            _interpolationCurvatureBound = curvatureBound / 2.0;
            return;
        }
        // The spiral length between the two radii shrinks as growth rises, so high is doubled
        // until the length is no greater than the target, which brackets the root between low and
        // high.
        double low = 1.0e-15, high = 1.0;
        while (Primitive(disc.OuterRadiusMm, high) - Primitive(disc.InnerRadiusMm, high) > TrackLengthPerLayerMm) high *= 2.0;
        for (int i = 0; i < 100; i++)
        {
            double middle = (low + high) / 2;
            // A spiral that is too long has too many turns, so the growth must be larger and the
            // lower bound moves up.
            if (Primitive(disc.OuterRadiusMm, middle) - Primitive(disc.InnerRadiusMm, middle) > TrackLengthPerLayerMm) low = middle; else high = middle;
        }
        // After 100 halvings the bracket is narrower than high times 2^-100, well below double
        // precision for any bracket found above.
        _growth = (low + high) / 2;
        // Cached so that each constant-pitch query subtracts the arc length up to the inner radius
        // without a second Primitive call.
        _innerPrimitive = Primitive(disc.InnerRadiusMm, _growth);
    }
    /// <summary>Physical track length available on one layer.</summary>
    public double TrackLengthPerLayerMm { get; }
    /// <summary>Radial track pitch in micrometres.</summary>
    public double EffectiveTrackPitchMicrometers => Math.Tau * _growth * 1000.0;
    /// <summary>Whether the geometry permits same-pixel reuse.</summary>
    internal bool SupportsPixelReuse => (_variablePitch is null || _variablePixelReuse) && _disc.InnerRadiusMm >= 10.0 && _growth is >= 1.0E-6 and <= 1.0E-3;

    /// <summary>Absolute error margin allowed when reusing pixels.</summary>
    internal double PixelReuseSafetyMarginMm => 1.8189894035458565E-12 * _disc.OuterRadiusMm * _disc.OuterRadiusMm / _growth * Math.Max(1.0, _disc.OuterRadiusMm / _disc.InnerRadiusMm)
        + 5.684341886080802E-14 * TrackLengthPerLayerMm + 1.0E-8 + _interpolationMargin;
    /// <summary>Upper bound for the streaming interpolation curvature factor.</summary>
    internal double PixelReuseCurvatureBound => _variablePitch is null ? 1.0 / _disc.InnerRadiusMm : _interpolationCurvatureBound;
    /// <summary>Upper bound for the per-sample derivative perturbation used by the receiver.</summary>
    internal double PixelReuseTangentMargin => _interpolationTangentMargin;
    /// <summary>Track length per channel bit.</summary>
    internal double MillimetresPerChannelBit => TrackLengthPerLayerMm / _disc.TotalSectors / 30066.75;
    /// <summary>
    /// For a constant pitch this is the normalised derivative of the spiral point in the direction
    /// of increasing arc length; the variable-pitch branch returns only the clockwise circular
    /// tangent, without the radial part.
    /// </summary>
    internal (double X, double Y) UnitTangent(double x, double y, double radius)
    {
        if (_variablePitch is not null) return (y / radius, -x / radius);
        double derivative = Math.Sqrt(radius * radius + _growth * _growth);
        return ((_growth * (x / radius) + y) / derivative, (_growth * (y / radius) - x) / derivative);
    }
    /// <summary>Whether four lanes match the scalar branch-free Newton path.</summary>
    internal bool SupportsFourPointSampling => Vector256.IsHardwareAccelerated
        && (_variablePitch is not null || (_growth is >= 1.0E-8 and <= 1.0E-2 && _disc.InnerRadiusMm >= 1.0 && double.IsFinite(_innerPrimitive)));
    /// <summary>Four-lane form of <see cref="AtSector(double)"/>.</summary>
    /// <param name="sectorPositions">Four absolute channel-bit sector positions, in lane order.</param>
    internal (Vector256<double> Radii, Vector256<double> Angles) AtSectorsFour(Vector256<double> sectorPositions)
    {
        if (_variablePitch is not null)
        {
            Vector256<double> arc = sectorPositions / Vector256.Create((double)_disc.TotalSectors) * Vector256.Create(TrackLengthPerLayerMm);
            var fast = _variablePitch.AtArcLengthFast(arc);
            return (fast.Radius, Vector256.Create(_angleOffset) - fast.Angle);
        }
        Vector256<double> low = Vector256.Create(_disc.InnerRadiusMm), high = Vector256.Create(_disc.OuterRadiusMm);
        Vector256<double> growth = Vector256.Create(_growth), growSquared = Vector256.Create(_growth * _growth), twiceGrowth = Vector256.Create(2 * _growth);
        Vector256<double> arcLength = sectorPositions / Vector256.Create((double)_disc.TotalSectors) * Vector256.Create(TrackLengthPerLayerMm);
        // The start value uses the approximation s ≈ (r² − r0²)/(2b); for example r0 = 24, b =
        // 5E-5 and s = 1000 give sqrt(576.1) ≈ 24.00208 mm.
        Vector256<double> radii = Vector256.Sqrt(Vector256.Create(_disc.InnerRadiusMm * _disc.InnerRadiusMm) + twiceGrowth * arcLength);
        for (int i = 0; i < 2; i++)
        {
            Vector256<double> scaled = radii / growth;
            // Asinh is evaluated lane by lane with the scalar Math.Asinh.
            Vector256<double> asinh = Vector256.Create(Math.Asinh(scaled.GetElement(0)), Math.Asinh(scaled.GetElement(1)), Math.Asinh(scaled.GetElement(2)), Math.Asinh(scaled.GetElement(3)));
            Vector256<double> root = Vector256.Sqrt(radii * radii + growSquared);
            // Do not cancel both primitives before subtracting the requested arc length.
            Vector256<double> error = (radii * root + growSquared * asinh) / twiceGrowth - Vector256.Create(_innerPrimitive) - arcLength;
            // A Newton step: Primitive grows with radius at the rate root / b, so the correction
            // is error · b / root; clamping keeps any overshoot inside the recorded band.
            radii = Vector256.Min(high, Vector256.Max(low, radii - error * growth / root));
        }
        // The angle falls by one radian for every _growth millimetres of radius beyond the inner
        // radius, so the track turns clockwise as it moves outward.
        return (radii, Vector256.Create(_angleOffset) - (radii - low) / growth);
    }
    public BluRayTrackPoint AtLayerFraction(int layer, double progress)
    {
        // The layer is only checked and stored in the point; every layer uses the same spiral.
        if (layer < 0 || layer >= _disc.LayerCount) throw new ArgumentOutOfRangeException(nameof(layer));
        if (!double.IsFinite(progress) || progress is < 0.0 or > 1.0) throw new ArgumentOutOfRangeException(nameof(progress));
        double arcLength = progress * TrackLengthPerLayerMm;
        if (_variablePitch is not null)
        {
            var point = _variablePitch.AtArcLengthFast(arcLength);
            return new BluRayTrackPoint(layer, point.Radius, _angleOffset - point.Angle);
        }
        double r0 = _disc.InnerRadiusMm, radius = Math.Sqrt(r0 * r0 + 2.0 * _growth * arcLength);
        // Two Newton steps are used for growth up to 1.0E-2 mm per radian, as in the four-lane
        // path; steeper spirals get eight.
        for (int i = 0; i < (_growth <= 1.0E-2 ? 2 : 8); i++)
        {
            double f = Primitive(radius, _growth) - _innerPrimitive - arcLength;
            radius = Math.Clamp(radius - f * _growth / Math.Sqrt(radius * radius + _growth * _growth), r0, _disc.OuterRadiusMm);
        }
        // The endpoints are snapped, so progress 0 and progress 1 land exactly on the inner and
        // outer radius regardless of rounding in the iteration.
        radius = progress == 0 ? r0 : progress == 1 ? _disc.OuterRadiusMm : radius;
        double angle = _angleOffset - (radius - r0) / _growth;
        return new BluRayTrackPoint(layer, radius, angle);
    }

    public BluRayTrackPoint AtSector(double sectorPosition)
    {
        // The upper bound is inclusive: a position equal to TotalSectors maps to progress 1, which
        // is the outer radius.
        if (!double.IsFinite(sectorPosition) || sectorPosition < 0.0 || sectorPosition > _disc.TotalSectors)
            throw new ArgumentOutOfRangeException(nameof(sectorPosition));
        return AtLayerFraction(0, sectorPosition / _disc.TotalSectors);
    }

    /// <summary>Recovers a physical-layer sector from the current single-layer spiral.</summary>
    public bool TryGetSectorAtPoint(double xMm, double yMm, out double sector)
    {
        sector = 0;
        double radius = Math.Sqrt(xMm * xMm + yMm * yMm);
        // The outer radius is excluded, so a point on the outer edge is rejected instead of
        // mapping to TotalSectors.
        if (!double.IsFinite(radius) || radius < _disc.InnerRadiusMm || radius >= _disc.OuterRadiusMm)
            return false;

        if (_variablePitch is not null)
        {
            double angleAtRadius = _variablePitch.AngleAtRadius(radius);
            // IEEERemainder wraps the difference into [−π, π], so the point is compared with the
            // nearest passage of the spiral.
            double wrappedAngleError = Math.IEEERemainder(Math.Atan2(yMm, xMm) - (_angleOffset - angleAtRadius), Math.Tau);
            // Subtracting the wrapped error selects the turn nearest the point at the point's own
            // polar angle.
            double angularArc = angleAtRadius - wrappedAngleError;
            if (angularArc < 0.0 || angularArc >= _variablePitch.TotalAngleRadians) return false;
            sector = Math.Clamp(_variablePitch.ArcLengthAtAngle(angularArc) *
                (_disc.TotalSectors / TrackLengthPerLayerMm), 0.0, Math.BitDecrement((double)_disc.TotalSectors));
            return true;
        }

        // This equals _growth in millimetres per radian; the unit factors of
        // EffectiveTrackPitchMicrometers cancel out.
        double pitch = EffectiveTrackPitchMicrometers / (1000.0 * Math.Tau);
        double angle = _angleOffset - (radius - _disc.InnerRadiusMm) / pitch;
        double angleError = Math.IEEERemainder(Math.Atan2(yMm, xMm) - angle, Math.Tau);

        // Because the angle falls as the radius grows, a point whose polar angle is 0.1 rad ahead
        // of the spiral's angle at its radius lies on the turn 0.1 × pitch mm further in.
        double centreline = radius - angleError * pitch;
        if (centreline < _disc.InnerRadiusMm || centreline >= _disc.OuterRadiusMm)
            return false;

        // The sector is the arc length from the inner radius, scaled to sectors and clamped to
        // just below TotalSectors with BitDecrement.
        sector = Math.Clamp((Primitive(centreline, pitch) - Primitive(_disc.InnerRadiusMm, pitch))
            * (_disc.TotalSectors / TrackLengthPerLayerMm), 0.0,
            Math.BitDecrement((double)_disc.TotalSectors));
        return true;
    }
    /// <summary>
    /// Gives the arc length of the Archimedean spiral r = bθ from the centre out to the given
    /// radius; the difference of two values is the track length between those radii.
    /// </summary>
    private static double Primitive(double radius, double b) => (radius * Math.Sqrt(radius * radius + b * b) + b * b * Math.Asinh(radius / b)) / (2.0 * b);
}
