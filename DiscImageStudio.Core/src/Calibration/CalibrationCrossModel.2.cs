/*
 * Maps a radius on the actual geometry to the point with equal progress on the generated geometry,
 * yielding the source radius, angle difference and a derivative term, and bounds that term across
 * a span of samples. When the geometries are flagged identical, the mapping is the identity with
 * zero phase and derivative.
 */
namespace DiscImageStudio.Core.Calibration;

internal readonly record struct CalibrationCrossSample(
    double Radius,
    double SourceRadius,
    double Phase,
    double Derivative);

internal sealed class CalibrationCrossModel
{
    private readonly CalibrationGeometry generated;
    private readonly CalibrationGeometry actual;
    private readonly CalibrationDiscKind kind;
    private readonly bool identical;

    public CalibrationCrossModel(
        CalibrationGeometry generated,
        CalibrationGeometry actual,
        CalibrationDiscKind kind,
        bool identical)
    {
        this.generated = generated;
        this.actual = actual;
        this.kind = kind;
        this.identical = identical;
    }

    internal bool TryAtRadius(double radius, out CalibrationCrossSample sample)
    {
        sample = default;
        // Rejects non-positive radii and radii whose square overflows, since the non-Cd ratio
        // squares the radius.
        if (!double.IsFinite(radius) || radius <= 0d || !double.IsFinite(radius * radius))
            return false;

        if (identical)
        {
            // Even when the geometries are identical, a variable-pitch geometry must still be able
            // to place the radius, or the sample fails.
            if (!actual.IsConstantPitch && !actual.TryProgressAtRadiusExtended(radius, out _))
                return false;
            sample = new CalibrationCrossSample(radius, radius, 0d, 0d);
            return true;
        }

        if (!actual.TryProgressAtRadiusExtended(radius, out double progress)
            || !generated.TryAtProgressExtended(progress, out (double Radius, double Angle) cross))
        {
            return false;
        }

        double actualRg = actual.RadialGrowthAtRadius(radius);
        double generatedRg = generated.RadialGrowthAtRadius(cross.Radius);
        // Phase is the actual angle at this radius minus the generated angle at the matched
        // progress.
        double phase = actual.AngleAtRadius(radius) - cross.Angle;
        // Cd compares plain radii, while other kinds add radial growth as a second leg: radius 3
        // with growth 4 gives 5.
        double ratio = kind == CalibrationDiscKind.Cd
            ? radius / cross.Radius
            : Math.Sqrt(radius * radius + actualRg * actualRg)
                / Math.Sqrt(cross.Radius * cross.Radius + generatedRg * generatedRg);
        // Example: a ratio of 1.001 with actualRg 0.5 gives a delta of -0.002.
        double delta = (1d - ratio) / actualRg;
        if (!double.IsFinite(phase) || !double.IsFinite(delta))
            return false;

        sample = new CalibrationCrossSample(radius, cross.Radius, phase, delta);
        return true;
    }

    /// <summary>
    /// For Cd, this is the larger endpoint magnitude. For other kinds, growth minima and maxima are
    /// paired across the span to get the extreme ratios, and the result is divided by the smallest
    /// actual growth.
    /// </summary>
    internal double DerivativeBound(CalibrationCrossSample first, CalibrationCrossSample last)
    {
        if (identical)
            return 0d;
        if (kind == CalibrationDiscKind.Cd)
            return Math.Max(Math.Abs(first.Derivative), Math.Abs(last.Derivative));

        (double minimumActualRg, double maximumActualRg) =
            actual.RadialGrowthBounds(first.Radius, last.Radius);
        (double minimumGeneratedRg, double maximumGeneratedRg) =
            generated.RadialGrowthBounds(first.SourceRadius, last.SourceRadius);
        double low = Math.Sqrt(first.Radius * first.Radius + minimumActualRg * minimumActualRg)
            / Math.Sqrt(last.SourceRadius * last.SourceRadius
                + maximumGeneratedRg * maximumGeneratedRg);
        double high = Math.Sqrt(last.Radius * last.Radius + maximumActualRg * maximumActualRg)
            / Math.Sqrt(first.SourceRadius * first.SourceRadius
                + minimumGeneratedRg * minimumGeneratedRg);
        return Math.Max(Math.Abs(1d - low), Math.Abs(1d - high)) / minimumActualRg;
    }
}
