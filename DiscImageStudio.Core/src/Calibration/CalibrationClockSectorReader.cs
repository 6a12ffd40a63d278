/*
 * Reads one clock sector from per-ray 3D samples and gate radii, returning null when any stage
 * rejects the data. Read fits the squared gate radii against the gate addresses to get the squared
 * start and span of the gated band. Normalize then turns each ray into a scalar signal using
 * per-gate reference vectors. ReadPeak looks for each ruler-mark order near its nominal radius.
 * Fit chooses a consistent line of apparent against nominal mark radii, rescales the gates with
 * it, and refines the inner and outer radii.
 */
using System.Numerics;

namespace DiscImageStudio.Core.Calibration;

/// <summary>Finds a clock sector's ruler marks and fits its gated radial layout.</summary>
internal static class CalibrationClockSectorReader
{
    /// <summary>
    /// Normalized 129-tap Gaussian with a sigma of 18 samples (324 = 18²), built once and used by
    /// ReadPeak as a smooth local baseline.
    /// </summary>
    private static readonly double[] HarmonicKernel = CreateKernel();
    /// <summary>
    /// Nominal is order times the ruler period; Apparent is the measured peak radius.
    /// </summary>
    private sealed record Mark(int Order, double Nominal, double Apparent);

    public static CalibrationClockSector? Read(Vector3[][] rays, double[] gates, double degrees, CalibrationParameters parameters, CancellationToken token)
    {
        var squared = gates.Select(v => v * v).ToArray();
        var (squaredRange, startSquared) = CalibrationClockReader.Line(CalibrationClockGates.Addresses, squared);
        // Both values are square-rooted next, so non-positive fits are rejected here.
        if (squaredRange <= 0 || startSquared <= 0) return null;
        double inner = Math.Sqrt(startSquared), outer = Math.Sqrt(startSquared + squaredRange), period = CalibrationClockRulerPattern.PeriodLengthMm(parameters) / (2 * Math.PI);
        var normalized = Normalize(rays, gates, squaredRange, token);
        var marks = new List<Mark>();
        // Orders cover the band with a 1.5 mm margin at each end. Example: inner 10, outer 40,
        // period 2 gives first order floor(8.5 / 2) = 4 and last order 20, since 21 · 2 = 42 is
        // not below 41.5.
        for (int order = Math.Max(1, (int)Math.Floor((inner - 1.5) / period)); order * period < outer + 1.5; order++)
        {
            token.ThrowIfCancellationRequested();
            double nominal = order * period, apparent = ReadPeak(normalized, squaredRange, startSquared, nominal, order);
            // ReadPeak signals a missing or rejected mark with NaN, so those orders are simply
            // left out.
            if (double.IsFinite(apparent)) marks.Add(new(order, nominal, apparent));
        }
        return Fit(degrees, gates, marks);
    }
    private static double[][] Normalize(Vector3[][] rays, double[] gates, double squaredRange, CancellationToken token)
    {
        // For each gate and ray, reference holds the 3D response fitted to the gate shape and
        // quality holds its amplitude-to-noise ratio.
        var reference = new Vector3[gates.Length, CalibrationClockReader.Rays]; var quality = new double[gates.Length, CalibrationClockReader.Rays];
        for (int g = 0; g < gates.Length; g++)
        {
            token.ThrowIfCancellationRequested();
            // Sample window of ±0.84 mm around the gate radius, converted to sample indices.
            int start = (int)Math.Ceiling((gates[g] - 0.84 - CalibrationClockReader.StartMm) / CalibrationClockReader.StepMm), end = (int)Math.Floor((gates[g] + 0.84 - CalibrationClockReader.StartMm) / CalibrationClockReader.StepMm), length = end - start + 1;
            var basis = new double[length]; var shoulder = new double[length]; CalibrationClockGates.GateShape(basis, shoulder, CalibrationClockReader.Radius(start), gates[g], squaredRange, 0.1);
            for (int i = 0; i < length; i++) basis[i] = .5 * (basis[i] - shoulder[i]);
            CalibrationClockReader.Detrend(basis, true);
            double basisEnergy = CalibrationClockReader.Dot(basis, basis); var window = new double[length];
            for (int ray = 0; ray < CalibrationClockReader.Rays; ray++)
            {
                // The small starting residual keeps quality finite when the fit is exact.
                double residual = .00012; Vector3 value = default;
                for (int axis = 0; axis < 3; axis++)
                {
                    for (int i = 0; i < length; i++) window[i] = rays[ray][start + i][axis];
                    // Least-squares scale of this axis's detrended window on the detrended basis;
                    // the three scales form the reference vector.
                    CalibrationClockReader.Detrend(window, true); double scale = CalibrationClockReader.Dot(window, basis) / basisEnergy; value[axis] = (float)scale;
                    for (int i = 0; i < length; i++) { double error = window[i] - scale * basis[i]; residual += error * error / length; }
                }
                reference[g, ray] = value; quality[g, ray] = value.Length() / Math.Sqrt(residual);
            }
        }
        var output = new double[CalibrationClockReader.Rays][];
        for (int ray = 0; ray < CalibrationClockReader.Rays; ray++)
        {
            token.ThrowIfCancellationRequested(); var original = rays[ray]; var center = original;
            // Three passes of a 49-sample box mean give a smooth background that is subtracted
            // below.
            for (int pass = 0; pass < 3; pass++) center = RunningMean(center, 24);
            output[ray] = new double[original.Length]; int segment = 0;
            for (int i = 0; i < original.Length; i++)
            {
                // Segment stops at gates.Length - 2, so segment + 1 is always a valid gate index.
                double radius = CalibrationClockReader.Radius(i); while (segment < gates.Length - 2 && radius > gates[segment + 1]) segment++;
                // Clamping makes samples beyond the first or last gate use that gate's values
                // unchanged.
                double fraction = Math.Clamp((radius - gates[segment]) / (gates[segment + 1] - gates[segment]), 0, 1);
                var calibration = Vector3.Lerp(reference[segment, ray], reference[segment + 1, ray], (float)fraction); double gateQuality = (1 - fraction) * quality[segment, ray] + fraction * quality[segment + 1, ray];
                double calibrationLength = calibration.LengthSquared();
                // Two ramps gate the output. Calibration amplitude goes from 0.018 to 0.053, and
                // quality goes from 1.8 to 3.8. Example: amplitude 0.03 gives 0.012 / 0.035 ≈ 0.34
                // for the first factor.
                double weight = Math.Clamp((Math.Sqrt(calibrationLength) - .018) / .035, 0, 1) * Math.Clamp((gateQuality - 1.8) / 2, 0, 1);
                // Projects the deviation from the background onto the calibration vector, giving
                // gate-amplitude units. The 0.0005 term bounds the result when the vector is tiny.
                output[ray][i] = weight * Vector3.Dot(calibration, original[i] - center[i]) / (calibrationLength + .0005);
            }
        }
        return output;
    }
    private static Vector3[] RunningMean(Vector3[] values, int half)
    {
        var result = new Vector3[values.Length]; Vector3 sum = default;
        // Seeds the window centred on index 0, repeating the first value for the missing left
        // part.
        for (int i = -half; i <= half; i++) sum += values[Math.Max(0, i)];
        // Slides by adding the next value and dropping the oldest, with indices clamped at both
        // ends so edge values repeat.
        for (int i = 0; i < values.Length; i++) { result[i] = sum / (2 * half + 1); sum += values[Math.Min(values.Length - 1, i + half + 1)] - values[Math.Max(0, i - half)]; }
        return result;
    }
    private static double ReadPeak(double[][] signal, double squaredRange, double startSquared, double nominal, int order)
    {
        // Search allowance grows with radius. At 20 mm, 0.021 · 20 + 0.28 = 0.70, so the 0.85
        // floor applies; at 40 mm it is 1.12.
        double allowance = Math.Max(.85, .021 * nominal + .28);
        int half = 64;
        // Pads the range by the kernel half-width plus 3 so smoothing near the allowance edges has
        // real samples.
        int lo = Math.Max(0, (int)((nominal - allowance - CalibrationClockReader.StartMm) / CalibrationClockReader.StepMm) - half - 3), hi = Math.Min(signal[0].Length - 1, (int)((nominal + allowance - CalibrationClockReader.StartMm) / CalibrationClockReader.StepMm) + half + 3);
        if (hi <= lo + 2) return double.NaN;
        var basis = new double[CalibrationClockReader.Rays]; var quadrature = new double[CalibrationClockReader.Rays];
        for (int i = 0; i < CalibrationClockReader.Rays; i++)
        {
            // A cosine and sine of order times ray angle across a 44° fan; a mark of this order
            // shows up as this angular pattern.
            double angle = (-22 + 44.0 * i / 48) * Math.PI / 180; (quadrature[i], basis[i]) = Math.SinCos(angle * order);
        }
        CalibrationClockReader.Detrend(quadrature, true); CalibrationClockReader.Detrend(basis, true);
        double x = CalibrationClockReader.Dot(basis, basis), mix = CalibrationClockReader.Dot(basis, quadrature), y = CalibrationClockReader.Dot(quadrature, quadrature);
        double determinant = x * y - mix * mix;
        // Near-singular 2×2 Gram matrix means the two patterns cannot be separated.
        if (determinant <= 1e-8) return double.NaN;
        var projected = new Complex[hi - lo + 1];
        for (int ray = 0; ray < CalibrationClockReader.Rays; ray++)
        {
            // Rows of the inverse Gram matrix, so the real and imaginary parts are least-squares
            // coefficients of the cosine and sine patterns.
            double projectedX = (y * basis[ray] - mix * quadrature[ray]) / determinant, projectedY = (x * quadrature[ray] - mix * basis[ray]) / determinant;
            Complex weight = new(projectedX, projectedY);
            for (int i = lo; i <= hi; i++) projected[i - lo] += weight * signal[ray][i];
        }
        var residual = new double[projected.Length]; bool[] inside = new bool[projected.Length];
        double innerRadius = Math.Sqrt(startSquared), outerRadius = Math.Sqrt(startSquared + squaredRange);
        for (int i = 0; i < residual.Length; i++)
        {
            double radius = CalibrationClockReader.Radius(lo + i);
            // Samples outside the allowance or within 0.3 mm of the band edges keep residual 0 and
            // inside false.
            if (Math.Abs(radius - nominal) > allowance + CalibrationClockReader.StepMm || radius <= innerRadius + .3 || radius >= outerRadius - .3) continue;
            Complex local = default; for (int k = -half; k <= half; k++) local += HarmonicKernel[k + half] * projected[Math.Clamp(i + k, 0, projected.Length - 1)];
            // High-pass magnitude: the projected value minus its Gaussian-smoothed neighbourhood.
            residual[i] = (projected[i] - local).Magnitude;
            double t = (radius * radius - startSquared) / squaredRange;
            // t is the normalized squared-radius position; samples within 0.011 of any gate
            // address are excluded from peak search and fitting.
            inside[i] = Math.Abs(radius - nominal) < allowance && CalibrationClockGates.Addresses.All(address => Math.Abs(address - t) > .011);
        }
        int peak = -1;
        for (int i = 1; i < residual.Length - 1; i++)
            if (inside[i] && residual[i] > .028 && residual[i] > residual[i - 1] && residual[i] >= residual[i + 1] && (peak < 0 || residual[i] > residual[peak])) peak = i;
        if (peak < 0) return double.NaN;
        // Up to ±11 samples around the peak, keeping only inside samples.
        var fitRange = Enumerable.Range(Math.Max(0, peak - 11), Math.Min(residual.Length - 1, peak + 11) - Math.Max(0, peak - 11) + 1).Where(i => inside[i]).ToArray();
        if (fitRange.Length < 10) return double.NaN;
        // Center is an offset in mm from the peak sample. Center and width are refined by a
        // shrinking 3×3 grid: steps 0.025, 0.015, 0.009 and so on over seven passes.
        double center = 0, width = .095, step = .025, misfit = double.PositiveInfinity, scale = 0; var weights = new double[fitRange.Length];
        for (int pass = 0; pass < 7; pass++)
        {
            double oldCenter = center, oldWidth = width;
            for (int a = -1; a <= 1; a++)
                for (int b = -1; b <= 1; b++)
                {
                    double candidateCenter = oldCenter + a * step, candidateWidth = oldWidth + b * step; if (candidateWidth is < .035 or > .19) continue;
                    double weightSum = 0, responseSum = 0, weightSquared = 0, responseResidualSum = 0;
                    for (int j = 0; j < fitRange.Length; j++)
                    {
                        double z = ((fitRange[j] - peak) * CalibrationClockReader.StepMm - candidateCenter) / candidateWidth;
                        double w = weights[j] = Math.Exp(-.5 * z * z), value = residual[fitRange[j]];
                        weightSum += w; weightSquared += w * w; responseSum += value; responseResidualSum += w * value;
                    }
                    // Regression slope of residual on the Gaussian weights (covariance over
                    // variance).
                    double localScale = (responseResidualSum - weightSum * responseSum / fitRange.Length) / (weightSquared - weightSum * weightSum / fitRange.Length);
                    // Amplitude and baseline limits reject candidates that are not a plausible
                    // single peak.
                    if (!double.IsFinite(localScale) || localScale is < .023 or > 1.01) continue;
                    double localOffset = (responseSum - localScale * weightSum) / fitRange.Length; double localMisfit = 0;
                    if (localOffset is < -.05 or > .15) continue;
                    for (int j = 0; j < fitRange.Length; j++) localMisfit += Math.Pow(localOffset + localScale * weights[j] - residual[fitRange[j]], 2);
                    if (localMisfit < misfit) { misfit = localMisfit; center = candidateCenter; width = candidateWidth; scale = localScale; }
                }
            step *= .6;
        }
        // Accepts only if the RMS misfit is below half the fitted amplitude and the width stays
        // under 0.185.
        return width < .185 && misfit < fitRange.Length * Math.Pow(.5 * scale, 2) ? CalibrationClockReader.Radius(lo + peak) + center : double.NaN;
    }
    private static double[] CreateKernel()
    {
        var values = Enumerable.Range(-64, 129).Select(i => Math.Exp(-.5 * i * i / 324)).ToArray();
        double sum = values.Sum(); return values.Select(v => v / sum).ToArray();
    }
    private static CalibrationClockSector? Fit(double degrees, double[] gates, List<Mark> marks)
    {
        // Tries the line through every pair of marks and keeps the largest inlier set, breaking
        // ties by the smaller median deviation.
        if (marks.Count < 5) return null; Mark[] best = []; double bestMedian = double.PositiveInfinity;
        for (int first = 0; first < marks.Count; first++)
            for (int second = first + 1; second < marks.Count; second++)
            {
                double slope = (marks[second].Apparent - marks[first].Apparent) / (marks[second].Nominal - marks[first].Nominal), zero = marks[second].Apparent - slope * marks[second].Nominal;
                // Slope within 2.8% of 1 and intercept within 0.6 mm.
                if (Math.Abs(slope - 1) > .028 || Math.Abs(zero) > .6) continue;
                var selected = marks.Where(m => Math.Abs(m.Apparent - (slope * m.Nominal + zero)) < .065).ToArray();
                // Marks are in ascending order, so first-to-last is the nominal span, which must
                // reach 15 mm.
                if (selected.Length < Math.Max(5, best.Length) || selected[^1].Nominal - selected[0].Nominal < 15) continue;
                double median = CalibrationClockReader.Median(selected.Select(m => Math.Abs(m.Apparent - (slope * m.Nominal + zero))).ToArray());
                if (selected.Length > best.Length || median < bestMedian) { best = selected; bestMedian = median; }
            }
        if (best.Length == 0) return null;
        var (scale, offset) = CalibrationClockReader.Line(best.Select(m => m.Nominal).ToArray(), best.Select(m => m.Apparent).ToArray());
        // Least-squares refit on the inliers must have an RMS residual of at most 0.025 mm and
        // still meet the slope and intercept limits.
        double residual = Math.Sqrt(best.Average(m => Math.Pow(m.Apparent - (scale * m.Nominal + offset), 2))); if (residual > .025 || Math.Abs(scale - 1) > .028 || Math.Abs(offset) > .6) return null;
        // Maps the gate radii through the inverse of the mark line, then refits the squared start
        // and span on the corrected gates.
        var corrected = gates.Select(r => (r - offset) / scale).ToArray(); var (gateRange, gateStart) = CalibrationClockReader.Line(CalibrationClockGates.Addresses, corrected.Select(v => v * v).ToArray());
        if (gateRange <= 0 || gateStart <= 0) return null;
        double inner = Math.Sqrt(gateStart), outer = Math.Sqrt(gateStart + gateRange);
        double[] truth = CalibrationClockGates.Addresses;
        // Three Gauss–Newton steps on the model r = sqrt((1 - t)·inner² + t·outer²). The steps are
        // weighted by 1 / sqrt(1 + (e / 0.02)²) to damp outlying gates.
        for (int iteration = 0; iteration < 3; iteration++)
        {
            double uBasis = 0, uBasisSquared = 0, vBasisSquared = 0, uError = 0, vError = 0;
            for (int i = 0; i < truth.Length; i++)
            {
                double nominal = Math.Sqrt((1 - truth[i]) * inner * inner + truth[i] * outer * outer), error = corrected[i] - nominal;
                // uFit and vFit are the partial derivatives of the model radius with respect to
                // inner and outer.
                double uFit = (1 - truth[i]) * inner / nominal, vFit = truth[i] * outer / nominal, weight = 1 / Math.Sqrt(1 + error * error / .0004);
                uBasisSquared += weight * uFit * uFit; uBasis += weight * uFit * vFit; vBasisSquared += weight * vFit * vFit;
                uError += weight * uFit * error; vError += weight * vFit * error;
            }
            double determinant = uBasisSquared * vBasisSquared - uBasis * uBasis;
            // Cramer's rule on the weighted 2×2 normal equations.
            inner += (uError * vBasisSquared - vError * uBasis) / determinant;
            outer += (vError * uBasisSquared - uError * uBasis) / determinant;
        }
        double gateResidual = Math.Sqrt(corrected.Select((r, i) => Math.Pow(r - Math.Sqrt((1 - truth[i]) * inner * inner + truth[i] * outer * outer), 2)).Average());
        // Rejects a poor or implausible gate fit: RMS above 0.035 mm, inner below 7.5, outer not
        // above inner, or outer beyond 60.
        if (!double.IsFinite(gateResidual) || gateResidual > .035 || inner < 7.5 || outer <= inner || outer > 60) return null;
        return new(degrees, inner, outer, gateResidual, residual, best.Length);
    }
}
