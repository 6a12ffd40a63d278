/*
 * Matches a radius on the actual disc geometry to the point on the generated geometry at the same
 * track progress. For that pair it gives the source radius, the angle difference (phase) and a
 * derivative term. TryAtRadius builds one sample, and AddSourceProfile adds the optional source
 * target's wavy-boundary phase to it. DerivativeBound turns two samples into a bound on the
 * derivative over the span between them. When the geometries are marked identical, the source
 * radius equals the radius and only the boundary terms count.
 */
using System;

namespace DiscImageStudio.Core.Calibration;

/// <summary>
/// Radius lies on the actual geometry and SourceRadius on the generated one. Phase and Derivative
/// include any boundary contribution.
/// </summary>
internal readonly record struct CalibrationCrossSample(
    double Radius,
    double SourceRadius,
    double Phase,
    double Derivative);

internal sealed class CalibrationCrossModel
{
    private readonly CalibrationGeometry _generated;
    private readonly CalibrationGeometry _actual;
    private readonly CalibrationDiscKind _kind;
    /// <summary>
    /// When true, TryAtRadius skips the progress mapping and DerivativeBound returns only the
    /// boundary term.
    /// </summary>
    private readonly bool _identical;
    private readonly CalibrationTarget? _sourceTarget;

    public CalibrationCrossModel(
        CalibrationGeometry generated,
        CalibrationGeometry actual,
        CalibrationDiscKind kind,
        bool identical,
        CalibrationTarget? sourceTarget = null)
    {
        _generated = generated; _actual = actual; _kind = kind;
        _identical = identical; _sourceTarget = sourceTarget;
    }

    internal bool TryAtRadius(double radius, out CalibrationCrossSample sample)
    {
        sample = default;
        // Rejects NaN, infinity, zero and negative radii, and radii whose square overflows to
        // infinity, such as 1e200.
        if (!double.IsFinite(radius) || radius <= 0 || !double.IsFinite(radius * radius))
            return false;
        if (_identical)
        {
            // A constant-pitch geometry accepts any positive radius. Otherwise the radius must map
            // to a progress in the actual geometry's extended range.
            if (!_actual.IsConstantPitch && !_actual.TryProgressAtRadiusExtended(radius, out _))
                return false;
            // The source radius follows the radius one-to-one, so the boundary derivative is
            // scaled by 1.
            sample = AddSourceProfile(new CalibrationCrossSample(radius, radius, 0, 0), 1d);
            return true;
        }
        // Converts the radius to progress on the actual geometry, then finds the generated point
        // at that same progress.
        if (!_actual.TryProgressAtRadiusExtended(radius, out double progress)
            || !_generated.TryAtProgressExtended(progress, out var source))
            return false;
        double actualGrowth = _actual.RadialGrowthAtRadius(radius);
        double generatedGrowth = _generated.RadialGrowthAtRadius(source.Radius);
        double phase = _actual.AngleAtRadius(radius) - source.Angle;
        double actualArc = _actual.ArcLengthFactor(radius);
        double generatedArc = _generated.ArcLengthFactor(source.Radius);
        // For example, actualArc 1.02, generatedArc 1.0 and actualGrowth 0.5 give (1 − 1.02) / 0.5
        // = −0.04.
        double derivative = (1 - actualArc / generatedArc) / actualGrowth;
        // A zero growth or arc factor gives infinity or NaN here, so the sample is rejected.
        if (!double.IsFinite(phase) || !double.IsFinite(derivative))
            return false;
        sample = AddSourceProfile(
            new CalibrationCrossSample(radius, source.Radius, phase, derivative),
            generatedGrowth / actualGrowth * actualArc / generatedArc);
        return true;
    }

    private CalibrationCrossSample AddSourceProfile(CalibrationCrossSample sample, double sourceDerivative)
    {
        // A null target, or one without a wavy boundary, leaves the sample unchanged.
        if (_sourceTarget?.HasWavyBoundary != true) return sample;
        return sample with
        {
            Phase = sample.Phase + _sourceTarget.BoundaryPhaseAtSourceRadius(sample.SourceRadius),
            Derivative = sample.Derivative
                + _sourceTarget.BoundaryPhaseDerivative(sample.SourceRadius) * sourceDerivative
        };
    }

    /// <summary>
    /// first and last are expected to be samples from TryAtRadius that bracket the span being
    /// bounded.
    /// </summary>
    internal double DerivativeBound(CalibrationCrossSample first, CalibrationCrossSample last)
    {
        double boundaryDerivativeBound =
            _sourceTarget?.BoundaryPhaseDerivativeBound ?? 0;
        if (_identical) return boundaryDerivativeBound;
        if (_kind == CalibrationDiscKind.Cd
            && _generated.UsesAreaApproximation
            && _actual.UsesAreaApproximation)
        {
            // Both fits use the area approximation, so the bound follows from the
            // endpoint radius ratios alone.
            double firstSource = first.Radius / first.SourceRadius;
            double lastSource = last.Radius / last.SourceRadius;
            double actualGrowth = _actual.RadialGrowthAtRadius(first.Radius);
            double generatedGrowth = _generated.RadialGrowthAtRadius(first.SourceRadius);
            return Math.Max(Math.Abs(1 - firstSource), Math.Abs(1 - lastSource))
                / actualGrowth
                + boundaryDerivativeBound * generatedGrowth / actualGrowth
                * Math.Max(firstSource, lastSource);
        }
        // General case: the growth values are taken as bounds over the span. Under the area
        // approximation, a geometry's slope terms are zero.
        var actualBounds = _actual.RadialGrowthBounds(first.Radius, last.Radius);
        var generatedBounds = _generated.RadialGrowthBounds(
            first.SourceRadius, last.SourceRadius);
        double actualRadiusSquaredSlopeSq = _actual.UsesAreaApproximation
            ? 0
            : actualBounds.Lower * actualBounds.Lower;
        double actualRadiusSquaredSlopeMaxSq = _actual.UsesAreaApproximation
            ? 0
            : actualBounds.Upper * actualBounds.Upper;
        double generatedRadiusSquaredSlopeSq = _generated.UsesAreaApproximation
            ? 0
            : generatedBounds.Lower * generatedBounds.Lower;
        double generatedRadiusSquaredSlopeMaxSq = _generated.UsesAreaApproximation
            ? 0
            : generatedBounds.Upper * generatedBounds.Upper;
        // The smallest numerator is paired with the largest denominator, and the reverse on the
        // next line, so the two ratios bracket the arc ratio over the span.
        double actualArcRatio = Math.Sqrt(first.Radius * first.Radius
            + actualRadiusSquaredSlopeSq)
            / Math.Sqrt(last.SourceRadius * last.SourceRadius
                + generatedRadiusSquaredSlopeMaxSq);
        double generatedArcRatio = Math.Sqrt(last.Radius * last.Radius
            + actualRadiusSquaredSlopeMaxSq)
            / Math.Sqrt(first.SourceRadius * first.SourceRadius
                + generatedRadiusSquaredSlopeSq);
        // Dividing by the lower actual growth bound keeps the worst case.
        double resampling = Math.Max(
            Math.Abs(1 - actualArcRatio), Math.Abs(1 - generatedArcRatio)
        ) / actualBounds.Lower;
        return resampling
            + boundaryDerivativeBound * generatedBounds.Upper / actualBounds.Lower
            * generatedArcRatio;
    }
}
