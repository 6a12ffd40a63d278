/*
 * Models one layer's track as an Archimedean spiral whose radius grows by a fixed amount per
 * radian. The constructor solves that growth once, so that the spiral's length between the inner
 * and outer radius equals the layer's track length. The lookup methods turn a target arc length
 * into a radius by Newton steps on Primitive, counted from the stored inner-radius arc length, and
 * then turn that radius into an angle. AtSector and AtSectorsFour take sector positions and
 * AtLayerFraction takes 0..1 progress, all on the same solved growth.
 */
using System.Runtime.Intrinsics;

namespace DiscImageStudio.BluRay;

/// <summary>
/// Describes the spiral track of a disc layer between its inner and outer radius.
/// TrackLengthPerLayerMm is the track length of one layer in millimetres.
/// </summary>
public sealed class BluRayTrackGeometry
{
    private readonly BluRayDiscParameters _disc;
    private readonly double _growth;
    /// <summary>
    /// Arc length from the centre to the inner radius; lookups subtract it so that target lengths
    /// count from the start of the track.
    /// </summary>
    private readonly double _innerPrimitive;
    private readonly double _angleOffset;

    public BluRayTrackGeometry(BluRayDiscParameters disc)
    {
        ArgumentNullException.ThrowIfNull(disc);
        disc.Validate();
        _disc = disc;

        // The 1E-6 factor turns a length in nanometres into millimetres.
        TrackLengthPerLayerMm = disc.TotalSectors / (double)BluRayDiscParameters.SectorsPerCluster * BluRayDiscParameters.ChannelBitsPerRecordingUnit * BluRayDiscParameters.ChannelBitLengthNm * 1E-6;

        double low = 1E-15;
        double high = 1.0;
        // More growth means fewer turns and a shorter spiral, so doubling high until its length
        // drops to the target brackets the answer. The bisection keeps length(low) above the
        // target and length(high) at or below it, and 100 halvings narrow the bracket past double
        // precision.
        while (Primitive(disc.OuterRadiusMm, high) -
               Primitive(disc.InnerRadiusMm, high) > TrackLengthPerLayerMm)
            high *= 2;

        for (int iteration = 0; iteration < 100; ++iteration)
        {
            double candidate = (low + high) / 2.0;
            double length = Primitive(disc.OuterRadiusMm, candidate) -
                            Primitive(disc.InnerRadiusMm, candidate);
            if (length > TrackLengthPerLayerMm)
                low = candidate;
            else
                high = candidate;
        }

        _growth = (low + high) / 2.0;
        _innerPrimitive = Primitive(disc.InnerRadiusMm, _growth);
        _angleOffset = disc.StartAngleDegrees % 360 * Math.PI / 180;
    }

    public double TrackLengthPerLayerMm { get; }
    /// <summary>
    /// One turn advances the radius by 2π·growth mm, and times 1000 gives micrometres, e.g. growth
    /// 5.093E-05 mm gives about 0.32 µm.
    /// </summary>
    public double EffectiveTrackPitchMicrometers => 2 * Math.PI * _growth * 1000;
    internal bool SupportsPixelReuse => _disc.InnerRadiusMm >= 10 &&
                                        _growth is >= 1E-06 and <= 0.001;

    internal double PixelReuseSafetyMarginMm =>
        1.8189894035458565E-12 * _disc.OuterRadiusMm * _disc.OuterRadiusMm /
        _growth * Math.Max(1.0, _disc.OuterRadiusMm / _disc.InnerRadiusMm) +
        5.684341886080802E-14 * TrackLengthPerLayerMm + 1E-08;

    internal double MillimetresPerChannelBit =>
        TrackLengthPerLayerMm / _disc.TotalSectors / 30066.75;

    /// <summary>
    /// The derivative of r(cos θ, sin θ) by radius, with dθ/dr = −1/growth and scaled by growth, is
    /// (growth·x/r + y, growth·y/r − x) with length sqrt(r² + growth²), so the result points the
    /// way the radius increases.
    /// </summary>
    internal (double X, double Y) UnitTangent(double x, double y, double radius)
    {
        double magnitude = Math.Sqrt(radius * radius + _growth * _growth);
        return ((_growth * (x / radius) + y) / magnitude,
                (_growth * (y / radius) - x) / magnitude);
    }

    internal bool SupportsFourPointSampling =>
        Vector256.IsHardwareAccelerated &&
        _growth is >= 1E-08 and <= 0.01 &&
        _disc.InnerRadiusMm >= 1.0 &&
        double.IsFinite(_innerPrimitive);

    internal (Vector256<double> X, Vector256<double> Y) AtSectorsFour(
        Vector256<double> sectorPositions)
    {
        Vector256<double> inner = Vector256.Create(_disc.InnerRadiusMm);
        Vector256<double> outer = Vector256.Create(_disc.OuterRadiusMm);
        Vector256<double> growth = Vector256.Create(_growth);
        Vector256<double> growthSquared = Vector256.Create(_growth * _growth);
        Vector256<double> twiceGrowth = Vector256.Create(2.0 * _growth);
        Vector256<double> fraction = sectorPositions / Vector256.Create((double)_disc.TotalSectors) *
                                     Vector256.Create(TrackLengthPerLayerMm);
        // Since Primitive ≈ r²/(2·growth) when r is much larger than growth, the starting guess
        // solves (x² − inner²)/(2·growth) = target length.
        Vector256<double> x = Vector256.Sqrt(
            Vector256.Create(_disc.InnerRadiusMm * _disc.InnerRadiusMm) +
            twiceGrowth * fraction);

        // Primitive's derivative by radius is hypotenuse/growth, so each Newton step subtracts
        // difference·growth/hypotenuse and then clamps each lane to the inner and outer radius.
        for (int iteration = 0; iteration < 2; ++iteration)
        {
            Vector256<double> u = x / growth;
            Vector256<double> asinh = Vector256.Create(
                Math.Asinh(u.GetElement(0)), Math.Asinh(u.GetElement(1)),
                Math.Asinh(u.GetElement(2)), Math.Asinh(u.GetElement(3)));
            Vector256<double> hypotenuse = Vector256.Sqrt(x * x + growthSquared);
            Vector256<double> difference = (
                x * hypotenuse + growthSquared * asinh) / twiceGrowth -
                Vector256.Create(_innerPrimitive) - fraction;
            x = Vector256.Min(outer, Vector256.Max(inner, x - difference * growth / hypotenuse));
        }

        // The angle falls one radian per growth mm of radius, so one track pitch outwards is a
        // full −2π turn; the returned X holds radii and Y holds these angles.
        Vector256<double> angle = Vector256.Create(_angleOffset) - (x - inner) / growth;
        return (x, angle);
    }

    /// <summary>Maps 0..1 progress along a layer to a track point.</summary>
    public BluRayTrackPoint AtLayerFraction(int layer, double progress)
    {
        if (layer < 0 || layer >= _disc.LayerCount) throw new ArgumentOutOfRangeException(nameof(layer));
        if (!double.IsFinite(progress) ||
            progress is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(progress));

        double fraction = progress;

        double target = fraction * TrackLengthPerLayerMm;
        double x = Math.Sqrt(_disc.InnerRadiusMm * _disc.InnerRadiusMm +
                             2 * _growth * target);
        int iterations = _growth <= 0.01 ? 2 : 8;
        for (int iteration = 0; iteration < iterations; ++iteration)
        {
            double difference = Primitive(x, _growth) - _innerPrimitive - target;
            x = Math.Clamp(x - difference * _growth /
                Math.Sqrt(x * x + _growth * _growth),
                _disc.InnerRadiusMm, _disc.OuterRadiusMm);
        }

        // Floating-point inversion leaves endpoints off by a subnanometre amount.
        x = fraction == 0 ? _disc.InnerRadiusMm :
            fraction == 1 ? _disc.OuterRadiusMm : x;
        double angle = _angleOffset - (x - _disc.InnerRadiusMm) / _growth;
        return new BluRayTrackPoint(layer, x, angle);
    }

    public BluRayTrackPoint AtSector(double sectorPosition)
    {
        if (!double.IsFinite(sectorPosition) ||
            sectorPosition < 0 || sectorPosition > _disc.TotalSectors)
            throw new ArgumentOutOfRangeException(nameof(sectorPosition));
        // Positions cover one layer's TotalSectors and always resolve on layer 0.
        return AtLayerFraction(0, sectorPosition / _disc.TotalSectors);
    }

    /// <summary>
    /// Arc length of the spiral r = b·θ from the centre out to radius.
    /// </summary>
    private static double Primitive(double radius, double b) =>
        (radius * Math.Sqrt(radius * radius + b * b) +
         b * b * Math.Asinh(radius / b)) / (2 * b);
}
