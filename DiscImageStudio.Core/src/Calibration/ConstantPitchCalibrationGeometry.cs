/*
 * Models a spiral whose radius grows by a fixed amount per unit angle. Arc length is the
 * difference of Primitive at two radii. The constructor bisects for the growth that makes the arc
 * from inner to outer radius equal the track length. Longer tracks need smaller growth, since
 * Length falls as growth rises. TryAtProgress inverts the arc length with Newton steps, taking the
 * derivative of Primitive with respect to radius as sqrt(r²+G²)/G.
 */
namespace DiscImageStudio.Core.Calibration;

/// <summary>
/// Arc length for a constant radial pitch is
///   G*(rho*sqrt(1+rho^2)+asinh(rho))/2,
/// where rho=r/G.
/// </summary>
internal sealed class ConstantPitchCalibrationGeometry
{
    private readonly double _innerPrimitive;
    private readonly CalibrationParameters _parameters;
    internal ConstantPitchCalibrationGeometry(CalibrationParameters parameters)
    {
        _parameters = parameters;
        double low = 1e-15, high = 1;
        while (Length(high) > parameters.TrackLengthMm) high *= 2;
        for (int i = 0; i < 100; i++)
        {
            double mid = (low + high) / 2;
            if (Length(mid) > parameters.TrackLengthMm) low = mid;
            else high = mid;
        }
        Growth = (low + high) / 2;
        _innerPrimitive = Primitive(parameters.InnerRadiusMm, Growth);
    }
    internal double Growth { get; }
    internal double ProgressAtRadius(double radius) => (Primitive(radius, Growth) - _innerPrimitive) / _parameters.TrackLengthMm;
    internal bool TryAtProgress(double progress, out double radius)
    {
        radius = double.NaN;
        double required = _innerPrimitive + progress * _parameters.TrackLengthMm;
        if (!double.IsFinite(required) || required <= 0) return false;
        // For radius much larger than growth, Primitive is about r²/(2G), which gives this
        // starting guess.
        double square = _parameters.InnerRadiusMm * _parameters.InnerRadiusMm
            + 2 * Growth * progress * _parameters.TrackLengthMm;
        radius = Math.Sqrt(Math.Max(square, Growth * Growth));
        for (int i = 0; i < (Growth <= 0.01 ? 2 : 12); i++)
        {
            double next = radius - (Primitive(radius, Growth) - required) * Growth
                / Math.Sqrt(radius * radius + Growth * Growth);
            // A step that would go non-positive halves the radius instead, keeping it in Asinh's
            // valid range.
            radius = next > 0 ? next : radius / 2;
        }
        // The exact endpoints are pinned so that rounding cannot move the inner and outer edges.
        if (progress == 0) radius = _parameters.InnerRadiusMm;
        if (progress == 1) radius = _parameters.OuterRadiusMm;
        return double.IsFinite(radius) && radius > 0;
    }
    private static double Primitive(double radius, double growth) => (radius
        * Math.Sqrt(radius * radius + growth * growth) + growth * growth * Math.Asinh(radius / growth)) / (2d * growth);
    private double Length(double growth) => Primitive(_parameters.OuterRadiusMm, growth)
        - Primitive(_parameters.InnerRadiusMm, growth);
}
