using System.Runtime.Intrinsics;

namespace DiscImageStudio.Core;

/// <summary>
/// Spiral track from the inner to the outer radius whose radial pitch is
/// p(u) = p0·(1 + a·u + b·u² + c·u³) with u = (r − inner)/(outer − inner); p0 makes the track
/// between the radii exactly as long as asked. Angles are the rotation θ ≥ 0 from the inner start,
/// and arc lengths include the radial term, so all-zero terms give the constant-pitch spiral r = b·θ.
/// Nothing changes after <see cref="Create"/>, so parallel workers may share one instance.
/// </summary>
public sealed class DvdTrackGeometry
{
    /// <summary>
    /// Radius steps of the arc-length and angle tables. A step is 1/2048 of the band, so the
    /// three-point Gauss rule on it is exact to rounding while the pitch changes slowly.
    /// </summary>
    private const int Steps = 2048;
    private static readonly double[] GaussNodes = [-0.7745966692414834, 0.0, 0.7745966692414834];
    private static readonly double[] GaussWeights = [5.0 / 9.0, 8.0 / 9.0, 5.0 / 9.0];

    private readonly double _inner, _outer, _step, _linear, _quadratic, _cubic;
    /// <summary>Radial growth dr/dθ at the inner radius (p0/2π).</summary>
    private readonly double _growth;
    /// <summary>Arc length and angle at the start of each step; the last entry is the outer end.</summary>
    private readonly double[] _arc = new double[Steps + 1], _angle = new double[Steps + 1];

    private DvdTrackGeometry(double inner, double outer, double trackLength, double linear, double quadratic, double cubic)
    {
        _inner = inner;
        _outer = outer;
        _step = (outer - inner) / Steps;
        _linear = linear;
        _quadratic = quadratic;
        _cubic = cubic;
        // Without the radial term a constant pitch gives length (outer² − inner²)/(2b). Each pass
        // scales the growth by the length it gives, which shrinks the error by at least
        // (outer − inner)/length, so a few passes settle it.
        _growth = (outer * outer - inner * inner) / (2.0 * trackLength);
        for (int pass = 0; Math.Abs(Fill() / trackLength - 1.0) > 1.0E-14 && pass < 100; pass++)
            _growth *= _arc[Steps] / trackLength;
    }

    public static void ValidatePitchCoefficients(double linear, double quadratic, double cubic)
    {
        if (!double.IsFinite(linear) || !double.IsFinite(quadratic) || !double.IsFinite(cubic))
            throw new ArgumentOutOfRangeException(paramName: null, message: "Pitch coefficients must be finite numbers.");
        if (RelativePitchRange(linear, quadratic, cubic).Min <= 0.0)
            throw new ArgumentOutOfRangeException(paramName: null, message: "Pitch coefficients must keep the track pitch positive from the inner to the outer radius.");
    }

    public static DvdTrackGeometry Create(double innerRadiusMm, double outerRadiusMm, double trackLengthMm,
        double pitchLinear, double pitchQuadratic, double pitchCubic)
    {
        if (!double.IsFinite(innerRadiusMm) || !double.IsFinite(outerRadiusMm) || innerRadiusMm < 0.0 || outerRadiusMm <= innerRadiusMm)
            throw new ArgumentOutOfRangeException(nameof(outerRadiusMm), "Radii must satisfy 0 <= inner < outer.");
        // A track can be no shorter than the radial distance it has to cover.
        if (!double.IsFinite(trackLengthMm) || trackLengthMm <= outerRadiusMm - innerRadiusMm)
            throw new ArgumentOutOfRangeException(nameof(trackLengthMm), "The track must be longer than the distance between the radii.");
        ValidatePitchCoefficients(pitchLinear, pitchQuadratic, pitchCubic);
        return new DvdTrackGeometry(innerRadiusMm, outerRadiusMm, trackLengthMm, pitchLinear, pitchQuadratic, pitchCubic);
    }

    /// <summary>Mean radial growth per radian, so one turn advances the radius by the mean pitch.</summary>
    public double RadialGrowthPerRadianMm => (_outer - _inner) / TotalAngleRadians;

    /// <summary>Rotation from the inner start to the outer end.</summary>
    public double TotalAngleRadians => _angle[Steps];

    /// <summary>
    /// Error bounds of <see cref="AtArcLengthFast(double)"/>: the position margin (mm) against
    /// the exact spiral, the largest deviation of the spiral's unit tangent from the circle
    /// tangent, and a curvature bound (1/mm). False when the tables do not resolve the spiral
    /// finely enough for the margin estimate to hold.
    /// </summary>
    public bool TryGetFastSamplingBounds(ref double margin, ref double tangentMargin, ref double curvatureBound)
    {
        // Each step integrated again in two halves: the difference estimates the three-point
        // rule's error on the whole step (the halves are about 64 times closer), and the sum over
        // all steps bounds the error the tables accumulate. An arc error moves a point along the
        // track, an angle error moves it by up to outer·Δθ.
        double arcError = 0.0, angleError = 0.0;
        for (int i = 0; i < Steps; i++)
        {
            double from = RadiusAt(i), to = RadiusAt(i + 1), middle = (from + to) / 2.0;
            var (wholeArc, wholeAngle) = Integrate(from, to);
            var (lowArc, lowAngle) = Integrate(from, middle);
            var (highArc, highAngle) = Integrate(middle, to);
            arcError += Math.Abs(lowArc + highArc - wholeArc);
            angleError += Math.Abs(lowAngle + highAngle - wholeAngle);
        }
        // A few units of rounding in the table entries and the final sums come on top.
        margin = arcError + _outer * angleError + 1.0E-15 * (_arc[Steps] + _outer * _angle[Steps]);
        var (minimum, maximum) = RelativePitchRange(_linear, _quadratic, _cubic);
        // |q'(u)| <= |a| + 2|b| + 3|c| on [0, 1].
        double slope = Math.Abs(_linear) + 2.0 * Math.Abs(_quadratic) + 3.0 * Math.Abs(_cubic);
        double growth = _growth * maximum, growthSlope = _growth * slope / (_outer - _inner);
        // The unit tangent leans off the circle tangent by atan(g/r) <= g/r.
        tangentMargin = growth / _inner;
        // Polar curvature |r² + 2g² − r·g·dg/dr| / (r² + g²)^1.5 with g = dr/dθ.
        curvatureBound = 1.0 / _inner + 2.0 * growth * growth / (_inner * _inner * _inner) + growth * growthSlope / (_inner * _inner);
        // The halved-step estimate holds while the integrands change little over a step: the
        // pitch by at most 5 % and the radius by at most 5 %.
        return double.IsFinite(margin) && _step <= _inner / 20.0 && slope <= minimum * Steps / 20.0;
    }

    /// <summary>Radius and rotation θ after the given arc length from the inner start.</summary>
    public (double Radius, double Angle) AtArcLengthFast(double arcLengthMm)
    {
        double radius = RadiusWhere(_arc, arcLengthMm, byArc: true, out int step);
        return (radius, _angle[step] + Integrate(RadiusAt(step), radius).Angle);
    }

    /// <summary>Four-lane form of <see cref="AtArcLengthFast(double)"/>, lane for lane equal to it.</summary>
    public (Vector256<double> Radius, Vector256<double> Angle) AtArcLengthFast(Vector256<double> arcLengthMm)
    {
        Span<double> radius = stackalloc double[4], angle = stackalloc double[4];
        for (int lane = 0; lane < 4; lane++)
            (radius[lane], angle[lane]) = AtArcLengthFast(arcLengthMm.GetElement(lane));
        return (Vector256.Create<double>(radius), Vector256.Create<double>(angle));
    }

    /// <summary>Rotation θ at which the spiral reaches the radius.</summary>
    public double AngleAtRadius(double radiusMm)
    {
        int step = Math.Clamp((int)((radiusMm - _inner) / _step), 0, Steps - 1);
        return _angle[step] + Integrate(RadiusAt(step), radiusMm).Angle;
    }

    /// <summary>Arc length from the inner start to the rotation θ.</summary>
    public double ArcLengthAtAngle(double angleRadians)
    {
        double radius = RadiusWhere(_angle, angleRadians, byArc: false, out int step);
        return _arc[step] + Integrate(RadiusAt(step), radius).Arc;
    }

    public double RadiusAtArcLength(double arcLengthMm) => RadiusWhere(_arc, arcLengthMm, byArc: true, out _);

    /// <summary>Fills both tables for the current growth and returns the total arc length.</summary>
    private double Fill()
    {
        double arcCarry = 0.0, angleCarry = 0.0;
        for (int i = 0; i < Steps; i++)
        {
            var (arc, angle) = Integrate(RadiusAt(i), RadiusAt(i + 1));
            // Compensated sums: equal steps would otherwise round the same way every time, and a
            // full-disc angle drifts by about 1e-14 of itself.
            (_arc[i + 1], arcCarry) = Add(_arc[i], arc + arcCarry);
            (_angle[i + 1], angleCarry) = Add(_angle[i], angle + angleCarry);
        }
        return _arc[Steps];
    }

    /// <summary>Rounded sum and the part of the term the rounding dropped.</summary>
    private static (double Sum, double Carry) Add(double total, double term)
    {
        double sum = total + term, back = sum - total;
        return (sum, total - (sum - back) + (term - back));
    }

    /// <summary>
    /// Radius at which the table's quantity reaches the value, clamped to the band. Values
    /// outside the table give the inner or outer radius.
    /// </summary>
    private double RadiusWhere(double[] table, double value, bool byArc, out int step)
    {
        int index = Array.BinarySearch(table, value);
        step = Math.Clamp(index >= 0 ? index : ~index - 1, 0, Steps - 1);
        double from = RadiusAt(step), to = RadiusAt(step + 1);
        // The linear guess inside a step is off by about step²/(8·r); two Newton steps on the
        // exact integral then reach rounding, as in the constant-pitch path.
        double radius = from + (to - from) * Math.Clamp((value - table[step]) / (table[step + 1] - table[step]), 0.0, 1.0);
        for (int i = 0; i < 2; i++)
        {
            var (arc, angle) = Integrate(from, radius);
            double growth = Growth(radius);
            // d(arc)/dr = sqrt(r² + g²)/g and dθ/dr = 1/g.
            double error = table[step] + (byArc ? arc : angle) - value;
            radius = Math.Clamp(radius - error * growth / (byArc ? Math.Sqrt(radius * radius + growth * growth) : 1.0), from, to);
        }
        return radius;
    }

    /// <summary>Arc length and rotation between two radii, by the three-point Gauss rule.</summary>
    private (double Arc, double Angle) Integrate(double from, double to)
    {
        double half = (to - from) / 2.0, middle = (from + to) / 2.0, arc = 0.0, angle = 0.0;
        for (int k = 0; k < 3; k++)
        {
            double radius = middle + half * GaussNodes[k], growth = Growth(radius), weight = GaussWeights[k] / growth;
            // dθ = dr/g and ds = sqrt(r² + g²)·dθ.
            arc += weight * Math.Sqrt(radius * radius + growth * growth);
            angle += weight;
        }
        return (arc * half, angle * half);
    }

    private double RadiusAt(int step) => step == Steps ? _outer : _inner + step * _step;

    /// <summary>Radial growth dr/dθ at the radius.</summary>
    private double Growth(double radius) => _growth * RelativePitch((radius - _inner) / (_outer - _inner), _linear, _quadratic, _cubic);

    private static double RelativePitch(double u, double linear, double quadratic, double cubic) => 1.0 + u * (linear + u * (quadratic + u * cubic));

    /// <summary>Smallest and largest relative pitch on u ∈ [0, 1].</summary>
    private static (double Min, double Max) RelativePitchRange(double linear, double quadratic, double cubic)
    {
        // The ends, and the points where q'(u) = a + 2b·u + 3c·u² vanishes; −a/(2b) is that point
        // when c = 0. Candidates outside [0, 1] or NaN are skipped.
        double root = Math.Sqrt(quadratic * quadratic - 3.0 * linear * cubic);
        double min = double.PositiveInfinity, max = double.NegativeInfinity;
        foreach (double u in new[] { 0.0, 1.0, (-quadratic + root) / (3.0 * cubic), (-quadratic - root) / (3.0 * cubic), -linear / (2.0 * quadratic) })
        {
            if (u is not (>= 0.0 and <= 1.0))
                continue;
            double pitch = RelativePitch(u, linear, quadratic, cubic);
            min = Math.Min(min, pitch);
            max = Math.Max(max, pitch);
        }
        return (min, max);
    }
}
