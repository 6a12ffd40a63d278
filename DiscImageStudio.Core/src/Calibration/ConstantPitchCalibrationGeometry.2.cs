/*
 * Models a constant-pitch spiral track whose radius grows by Growth per radian, and converts
 * between a radius and the fraction of track length covered from the inner radius. The constructor
 * solves Growth once, so that the spiral between the inner and outer radii is TrackLengthMm long.
 * Both conversions then measure from the cached inner-radius primitive.
 */
namespace DiscImageStudio.Core.Calibration;

internal sealed class ConstantPitchCalibrationGeometry
{
    private readonly CalibrationParameters _parameters;
    private readonly double _innerPrimitive;

    internal ConstantPitchCalibrationGeometry(CalibrationParameters parameters)
    {
        _parameters = parameters;

        double low = 1e-15;
        double high = 1.0;
        while (Length(high) > parameters.TrackLengthMm) high *= 2.0;
        for (int iteration = 0; iteration < 100; iteration++)
        {
            double middle = (low + high) / 2.0;
            if (Length(middle) > parameters.TrackLengthMm) low = middle;
            else high = middle;
        }

        Growth = (low + high) / 2.0;
        _innerPrimitive = Primitive(parameters.InnerRadiusMm, Growth);
    }

    internal double Growth { get; }

    internal double ProgressAtRadius(double radius)
    {
        return (Primitive(radius, Growth) - _innerPrimitive) / _parameters.TrackLengthMm;
    }

    internal bool TryAtProgress(double progress, out double radius)
    {
        radius = double.NaN;
        double target = _innerPrimitive + progress * _parameters.TrackLengthMm;
        if (!double.IsFinite(target) || target <= 0.0) return false;

        // The starting guess comes from the large-radius form Primitive ≈ r²/(2g) and is clamped
        // to at least Growth; Newton steps use the derivative sqrt(r²+g²)/g and halve the radius
        // rather than let it go non-positive.
        double inverseSquare = _parameters.InnerRadiusMm * _parameters.InnerRadiusMm +
            2.0 * Growth * progress * _parameters.TrackLengthMm;
        radius = Math.Sqrt(Math.Max(inverseSquare, Growth * Growth));
        int iterations = Growth <= 0.01 ? 2 : 12;
        for (int iteration = 0; iteration < iterations; iteration++)
        {
            double value = Primitive(radius, Growth);
            double candidate = radius - (value - target) * Growth / Math.Sqrt(radius * radius + Growth * Growth);
            radius = candidate > 0.0 ? candidate : radius / 2.0;
        }

        // Endpoints snap to the exact inner and outer radii.
        if (progress == 0.0) radius = _parameters.InnerRadiusMm;
        if (progress == 1.0) radius = _parameters.OuterRadiusMm;
        return double.IsFinite(radius) && radius > 0.0;
    }

    /// <summary>
    /// Arc-length antiderivative, in radius, of the spiral r = growth·θ.
    /// </summary>
    private static double Primitive(double radius, double growth)
    {
        return (radius * Math.Sqrt(radius * radius + growth * growth) +
            growth * growth * Math.Asinh(radius / growth)) / (2.0 * growth);
    }

    private double Length(double candidateGrowth)
    {
        return Primitive(_parameters.OuterRadiusMm, candidateGrowth) -
            Primitive(_parameters.InnerRadiusMm, candidateGrowth);
    }
}
