/*
 * Estimates a radial scale correction for apparent calibration parameters. It does this by
 * matching measured first-harmonic moments against a modelled sector phase in two gaps between
 * visible rings. Verify samples each gap along the target's generated radii, mapped into the
 * observed geometry. Match then scans scale offsets within ±1.5% for the best normalized
 * correlation and rejects edge or ambiguous peaks. Both gaps must agree before the inner and outer
 * radii are divided by their mean scale.
 */
using System.Numerics;

namespace DiscImageStudio.Core.Calibration;

public static class CalibrationSectorScaleFitter
{
    /// <summary>
    /// Half-width of the scale search, so candidates run from .985 to 1.015; Score also uses it as
    /// the minimum fitted amplitude.
    /// </summary>
    private const double Range = .015;
    private const double RequiredCoherence = .72;
    /// <summary>
    /// Largest allowed scale gap between the two estimates, and the distance beyond which a
    /// near-equal rival score makes a peak ambiguous.
    /// </summary>
    private const double MaximumDisagreement = .00055;
    private static readonly double[] BlurInPixels = [.70, 1.10, 1.70];

    public static CalibrationSectorScaleResult Verify(
        CalibrationTarget target,
        CalibrationParameters apparent,
        double mmPerPixel,
        Func<double, Complex> readFirstHarmonic,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(readFirstHarmonic);
        target.ValidateCompatible(apparent);
        // Gaps 1 and 5 need rings up to index 6, and the pixel size divides spans later, so
        // anything else yields an all-zero Unresolved result.
        if (!target.HasAngularReference || target.VisibleRings.Count < 8 ||
            !double.IsFinite(mmPerPixel) || mmPerPixel <= 0)
            return new(null, 0, 0, 0, 0, 0, CalibrationSectorScaleStatus.Unresolved);

        var generated = new CalibrationGeometry(target.Parameters);
        var observed = new CalibrationGeometry(apparent);

        Peak SolveGap(int index)
        {
            var inner = target.VisibleRings[index];
            var outer = target.VisibleRings[index + 1];
            // Keeps samples clear of both ring edges by .18 mm plus two pixels, never less than
            // .12 mm for that part; at .1 mm per pixel the guard is .38 mm.
            double guard = .18 + Math.Max(2 * mmPerPixel, .12);
            double start = inner.RadiusMm + inner.WidthMm / 2 + guard;
            double end = outer.InnerRadiusMm - guard;
            if (end <= start) return default;
            double observedStart = observed.AtProgress(generated.ProgressAtRadius(start)).Item1;
            // Radial span of the gap in observed pixels, because Item1 of AtProgress is the
            // radius; gaps under 12 pixels give an unusable default peak.
            double visibleAngle = (observed.AtProgress(generated.ProgressAtRadius(end)).Item1 - observedStart) / mmPerPixel;
            if (visibleAngle < 12) return default;
            // About 2.5 samples per pixel, clamped to 32..256; a 40-pixel gap gives 100 samples.
            int count = Math.Clamp((int)Math.Ceiling(visibleAngle * 2.5), 32, 256);
            var samples = new Sample[count];
            for (int i = 0; i < count; i++)
            {
                token.ThrowIfCancellationRequested();
                double radius = start + (end - start) * i / (count - 1);
                var (apparentRadius, apparentAngle) = observed.AtProgress(generated.ProgressAtRadius(radius));
                double basePhase = target.SectorAngleAtRadius(radius) + apparentAngle - generated.AngleAtRadius(radius);
                samples[i] = new(apparentRadius, apparentAngle, basePhase, readFirstHarmonic(apparentRadius));
            }
            return Match(samples, mmPerPixel, token);
        }

        // Apparent geometry whose radial growth bound exceeds .01% of the inner radius is not
        // checked at all.
        if (observed.RadialGrowthBounds(apparent.InnerRadiusMm, apparent.OuterRadiusMm).Item2 / apparent.InnerRadiusMm >
            .0001)
            return new(null, 0, 0, 0, 0, 0, CalibrationSectorScaleStatus.Unresolved);

        var lead = SolveGap(1);
        var trail = SolveGap(5);
        double scale = .5 * (lead.Scale + trail.Scale);
        var unresolved = new CalibrationSectorScaleResult(
            null, scale, lead.Scale, trail.Scale, lead.Coherence, trail.Coherence,
            CalibrationSectorScaleStatus.Unresolved);
        if (!lead.Usable || !trail.Usable) return unresolved;
        if (Math.Abs(lead.Scale - trail.Scale) > MaximumDisagreement)
            return unresolved with { Status = CalibrationSectorScaleStatus.Disagree };

        var corrected = apparent with
        {
            InnerRadiusMm = apparent.InnerRadiusMm / scale,
            OuterRadiusMm = apparent.OuterRadiusMm / scale
        };
        // Dividing by the scale can push the radii outside valid parameters, which Validate
        // reports by throwing.
        try { corrected.Validate(); }
        catch (ArgumentException) { return unresolved with { Status = CalibrationSectorScaleStatus.OutsideDisc }; }
        return unresolved with { Corrected = corrected, Status = CalibrationSectorScaleStatus.Verified };
    }

    private readonly record struct Sample(double Radius, double ApparentAngle, double BasePhase, Complex Moment);
    private readonly record struct Peak(bool Usable, double Scale, double Coherence);

    private static Peak Match(Sample[] samples, double mmPerPixel, CancellationToken token)
    {
        int count = samples.Length;
        var localAngle = new double[count];
        var derivative = new double[count];
        var derivativeScale = new double[count];
        var data = new Complex[count];
        double anglePower = 0;
        Complex meanMoment = 0, slopeSum = 0;
        for (int i = 0; i < count; i++)
        {
            // Index mapped onto -1..1, so the slope basis sums to zero and is separable from the
            // mean.
            localAngle[i] = 2.0 * i / (count - 1) - 1;
            anglePower += localAngle[i] * localAngle[i];
            meanMoment += samples[i].Moment;
            slopeSum += samples[i].Moment * localAngle[i];
            int previous = Math.Max(0, i - 1), next = Math.Min(count - 1, i + 1);
            double spacing = samples[next].Radius - samples[previous].Radius;
            derivative[i] = (samples[next].BasePhase - samples[previous].BasePhase) / spacing;
            derivativeScale[i] = (samples[next].ApparentAngle - samples[previous].ApparentAngle) / spacing;
        }

        double energy = 0;
        // Reads data and energy, which the loop below fills, so Score must not be called before
        // that loop runs.
        double Score(double delta)
        {
            double best = 0;
            foreach (double blur in BlurInPixels)
            {
                double rawWeight = 0, squareWeight = 0;
                Complex model = 0, phasedSlope = 0, overlap = 0;
                for (int i = 0; i < count; i++)
                {
                    // The Gaussian aperture fades samples where phase changes quickly across the
                    // blur width.
                    double radial = (derivative[i] + delta * derivativeScale[i]) * blur * mmPerPixel;
                    double aperture = Math.Exp(-.5 * radial * radial);
                    (double sin, double cos) = Math.SinCos(samples[i].BasePhase - samples[count / 2].BasePhase +
                                             delta * (samples[i].ApparentAngle - samples[count / 2].ApparentAngle));
                    var response = new Complex(aperture * cos, aperture * sin);
                    double weight = aperture * aperture;
                    rawWeight += weight;
                    squareWeight += weight * weight;
                    model += response;
                    phasedSlope += localAngle[i] * response;
                    overlap += data[i] * Complex.Conjugate(response);
                }
                // Effective sample count (sum w)^2 / sum w^2 equals count when all weights match;
                // times the pixel spacing it must cover 5 pixels.
                double scatter = rawWeight * rawWeight / Math.Max(1e-20, squareWeight);
                double effectiveSpacing = scatter * (samples[^1].Radius - samples[0].Radius) / ((count - 1) * mmPerPixel);
                if (effectiveSpacing < 5) continue;
                // Model power left after removing its mean and slope projections, matching the
                // detrending applied to the data.
                double denominatorPower = rawWeight - Power(model) / count - Power(phasedSlope) / anglePower;
                if (denominatorPower < .01 * count) continue;
                if (overlap.Magnitude / denominatorPower < Range) continue;
                double score = overlap.Magnitude / Math.Sqrt(energy * denominatorPower);
                best = Math.Max(best, score);
            }
            return best;
        }

        for (int i = 0; i < count; i++)
        {
            // Removes the mean and the least-squares linear trend over localAngle from each
            // moment.
            data[i] = samples[i].Moment - meanMoment / count - slopeSum * (localAngle[i] / anglePower);
            energy += Power(data[i]);
        }
        // An RMS under .008 is too little signal and gives an unusable default peak.
        if (!double.IsFinite(energy) || Math.Sqrt(energy / count) < .008) return default;

        double span = samples[^1].ApparentAngle - samples[0].ApparentAngle;
        // Steps grow with the angle span, clamped to 240..5000; at 240 steps each step is .03/240
        // = .000125.
        int steps = Math.Clamp((int)Math.Ceiling(2 * Range * span / .7), 240, 5_000);
        double step = 2 * Range / steps;
        var values = new double[steps + 1];
        int best = 0;
        for (int i = 0; i <= steps; i++)
        {
            if ((i & 15) == 0) token.ThrowIfCancellationRequested();
            values[i] = Score(-Range + i * step);
            if (values[i] > values[best]) best = i;
        }
        // Peaks within two steps of either end, or below .72, are reported but unusable; this also
        // keeps best±1 inside the array.
        if (best < 2 || best > steps - 2 || values[best] < RequiredCoherence)
            return new(false, 1 - Range + best * step, values[best]);

        for (int i = 0; i <= steps; i++)
        {
            double scale = Math.Abs(i - best) * step;
            if (scale < .00015) continue;
            // A distant candidate within .035 of the best, or any local peak beyond .00015 within
            // .10, makes the match ambiguous.
            if (scale >= MaximumDisagreement && values[i] >= values[best] - .035)
                return new(false, 1 - Range + best * step, values[best]);
            bool localPeak = (i == 0 || values[i] >= values[i - 1]) && (i == steps || values[i] >= values[i + 1]);
            if (localPeak && values[i] > values[best] - .10)
                return new(false, 1 - Range + best * step, values[best]);
        }

        // Parabolic vertex through the three values around best; .80, .90 and .86 give an offset
        // of .04/.28, about .14 step.
        double denominator = 2 * values[best] - values[best - 1] - values[best + 1];
        if (denominator <= 0) return default;
        double offset = Math.Clamp((values[best + 1] - values[best - 1]) / (2 * denominator), -.5, .5);
        return new(true, 1 - Range + (best + offset) * step, values[best]);
    }

    private static double Power(Complex value) => value.Real * value.Real + value.Imaginary * value.Imaginary;
}
