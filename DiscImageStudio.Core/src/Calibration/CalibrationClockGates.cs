/*
 * Locates the calibration ring marks along a set of color rays and returns one refined radius for
 * each entry of Addresses, or null when no consistent set is found. Find scores every second
 * radius with a blurred ink-minus-white matched filter, taking the median over every second ray.
 * It then picks strong, well-separated peaks and tries every ascending subset whose squared radii
 * fit a line in the addresses. Each chosen peak goes to Refine, which fits GateShape's band and
 * shoulder profiles to a sign-aligned average of the strongest channels.
 */
namespace DiscImageStudio.Core.Calibration;

using System.Numerics;

internal static class CalibrationClockGates
{
    internal static readonly double[] Addresses = [.. CalibrationClockRulerPattern.Stations];
    private const int Half = 55;
    private const double Ink = .006;
    private const double White = .0095;

    internal static double[] Find(Vector3[][] rays, CancellationToken token)
    {
        double[] response = new double[rays[0].Length];
        // Kernels are cached by their rounded (ink, white) half-widths, so radii that round to the
        // same widths share one kernel.
        Dictionary<(int, int), float[]> shapes = [];
        double[] samples = new double[25];
        for (int r = 56; r < response.Length - Half - 1; r += 2)
        {
            // r is a multiple of 64 on every 32nd pass, since r advances by 2.
            if ((r & 63) == 0) token.ThrowIfCancellationRequested();
            // scale falls as Radius(r) grows, so the ink and white half-widths in samples shrink
            // toward larger radii.
            double scale = 2788.0 / (2 * CalibrationClockReader.Radius(r));
            var key = ((int)Math.Round(Ink * scale / CalibrationClockReader.StepMm), (int)Math.Round(White * scale / CalibrationClockReader.StepMm));
            if (!shapes.TryGetValue(key, out float[] unit))
            {
                double[] shape = new double[2 * Half + 1];
                for (int i = 0; i < shape.Length; i++)
                {
                    double x = i - Half;
                    // Half of a wide white box minus a narrow ink box, with each edge blurred by a
                    // normal CDF four samples wide.
                    shape[i] = .5 * (CalibrationClockReader.Cdf((x + key.Item2) / 4.0) - CalibrationClockReader.Cdf((x - key.Item2) / 4.0)) -
                        (CalibrationClockReader.Cdf((x + key.Item1) / 4.0) - CalibrationClockReader.Cdf((x - key.Item1) / 4.0));
                }
                CalibrationClockReader.Detrend(shape);
                double energy = CalibrationClockReader.Dot(shape, shape);
                // Dividing by the energy rather than its square root makes a perfect match of
                // amplitude A correlate to exactly A.
                unit = [.. shape.Select(value => (float)(value / energy))];
                shapes[key] = unit;
            }
            for (int j = 0; j < CalibrationClockReader.Rays; j += 2)
            {
                Vector3 sum = Vector3.Zero;
                for (int k = 0; k < unit.Length; k++) sum += rays[j][r - Half + k] * unit[k];
                // An equal amplitude A in all three channels gives a vector of length A times the
                // square root of 3, so this returns A.
                samples[j / 2] = sum.Length() / Math.Sqrt(3);
            }
            // Taking the median over rays keeps a few rays with a missing or smudged mark from
            // moving the response.
            response[r] = CalibrationClockReader.Median(samples);
        }
        // For example, a maximum of .2 gives a threshold of .08, and a maximum of .6 gives .15.
        double threshold = Math.Max(.08, .25 * response.Max());
        List<int> peaks = [];
        foreach (int r in Enumerable.Range(57, response.Length - 2 * Half - 4)
            .Where(r => response[r] >= threshold && response[r] > response[r - 2] && response[r] >= response[r + 2])
            .OrderByDescending(r => response[r]))
        {
            // Stronger candidates come first, so any weaker one within 1.1 mm of a kept peak is
            // dropped, and at most 12 are kept.
            if (peaks.All(k => Math.Abs(k - r) * CalibrationClockReader.StepMm >= 1.1)) peaks.Add(r);
            if (peaks.Count == 12) break;
        }
        if (peaks.Count < Addresses.Length) return null;
        peaks.Sort();
        int[] trial = new int[Addresses.Length];
        double bestScore = double.NegativeInfinity, squaredRange = 0; int[] best = null;
        // Fills trial with every ascending choice of peaks; the loop bound leaves enough later
        // peaks for the slots still open.
        void Choose(int depth, int start)
        {
            if (depth < trial.Length)
            {
                for (int i = start; i <= peaks.Count - (trial.Length - depth); i++) { trial[depth] = peaks[i]; Choose(depth + 1, i + 1); }
                return;
            }
            double[] squared = [.. trial.Select(k => CalibrationClockReader.Radius(k) * CalibrationClockReader.Radius(k))];
            (double slope, double offset) = CalibrationClockReader.Line(Addresses, squared);
            // Squared radius must rise with address and start from a positive offset.
            if (slope <= 0 || offset <= 0) return;
            // RMS distance between each peak's radius and the radius the line predicts for its
            // address.
            double fit = Math.Sqrt(trial.Select((k, i) => Math.Pow(CalibrationClockReader.Radius(k) -
                Math.Sqrt(offset + slope * Addresses[i]), 2)).Average());
            double score = trial.Average(k => response[k]) - .8 * fit;
            // The winning candidate's slope is kept as squaredRange for Refine and GateShape.
            if (fit <= .13 && score > bestScore) { bestScore = score; squaredRange = slope; best = (int[])trial.Clone(); }
        }
        Choose(0, 0);
        if (best is null) return null;
        double[] estimates = new double[Addresses.Length];
        for (int i = 0; i < estimates.Length; i++)
        {
            token.ThrowIfCancellationRequested();
            estimates[i] = Refine(rays, best[i], squaredRange);
            // A single failed refinement discards the whole result.
            if (!double.IsFinite(estimates[i])) return null;
        }
        return estimates;
    }

    /// <summary>
    /// Fills band with the ink ring and shoulder with the wider white ring minus the band, sampled
    /// from startR in StepMm steps and blurred by blur.
    /// </summary>
    internal static void GateShape(Span<double> band, Span<double> shoulder,
        double startR, double center, double squaredRange, double blur)
    {
        double center2 = center * center;
        // Edges sit where the squared radius is center squared plus or minus Ink or White times
        // squaredRange, so the rings stay even in squared radius.
        double span = Math.Sqrt(center2 - White * squaredRange), inner = Math.Sqrt(center2 - Ink * squaredRange);
        double outer = Math.Sqrt(center2 + Ink * squaredRange), spanOuter = Math.Sqrt(center2 + White * squaredRange);
        for (int i = 0; i < band.Length; i++)
        {
            double r = startR + i * CalibrationClockReader.StepMm;
            band[i] = CalibrationClockReader.Cdf((r - inner) / blur) - CalibrationClockReader.Cdf((r - outer) / blur);
            shoulder[i] = CalibrationClockReader.Cdf((r - span) / blur) - CalibrationClockReader.Cdf((r - spanOuter) / blur) - band[i];
        }
    }

    /// <summary>
    /// Returns a refined center radius for one peak, or NaN when fewer than three channels carry
    /// the mark.
    /// </summary>
    private static double Refine(Vector3[][] rays, int peak, double squaredRange)
    {
        // The 95-sample window starts 47 samples before peak, which puts peak at index 47.
        double center = CalibrationClockReader.Radius(peak), startR = CalibrationClockReader.Radius(peak - 47);
        double[] model = new double[95], band = new double[95], shoulder = new double[95];
        GateShape(band, shoulder, startR, center, squaredRange, .08);
        CalibrationClockReader.Detrend(band);
        double energy = CalibrationClockReader.Dot(band, band);
        Vector3[] ray = new Vector3[CalibrationClockReader.Rays]; double scale = 0;
        for (int j = 0; j < CalibrationClockReader.Rays; j += 2)
        {
            Vector3 sum = Vector3.Zero;
            for (int k = 0; k < 95; k++) sum += rays[j][peak - 47 + k] * (float)band[k];
            // Per-channel amplitude of the band in this ray; scale tracks the largest magnitude
            // across all rays.
            ray[j] = sum / (float)energy;
            scale = Math.Max(scale, MaxComponent(Vector3.Abs(ray[j])));
        }
        int used = 0;
        for (int j = 0; j < CalibrationClockReader.Rays; j += 2)
        {
            for (int axis = 0; axis < 3; axis++)
            {
                double value = ray[j][axis];
                if (Math.Abs(value) <= Math.Max(.035, .10 * scale)) continue;
                // Channels below the larger of .035 and 10 percent of scale are skipped. The rest
                // are sign-flipped and scaled toward unit amplitude, so dark and light marks add
                // up instead of cancelling.
                double weight = Math.Sign(value) / Math.Max(.07, Math.Abs(value));
                for (int k = 0; k < 95; k++) model[k] += weight * rays[j][peak - 47 + k][axis];
                used++;
            }
        }
        if (used < 3) return double.NaN;
        for (int k = 0; k < 95; k++) model[k] /= used;
        CalibrationClockReader.Detrend(model);
        // The parameters are the center, a multiplier on squaredRange and the blur width.
        double[] p = [center, 1, .095];
        double[] step = [.04, .065, .017];
        double Error()
        {
            // Error overwrites band and shoulder, so the earlier template is not reused.
            GateShape(band, shoulder, startR, p[0], p[1] * squaredRange, p[2]);
            CalibrationClockReader.Detrend(band); CalibrationClockReader.Detrend(shoulder);
            double a = CalibrationClockReader.Dot(band, band), b = CalibrationClockReader.Dot(band, shoulder), c = CalibrationClockReader.Dot(shoulder, shoulder);
            double d = CalibrationClockReader.Dot(model, band), e = CalibrationClockReader.Dot(model, shoulder);
            double determinant = a * c - b * b;
            if (determinant <= 1e-10) return double.PositiveInfinity;
            // Least-squares amplitudes of both profiles are found by Cramer's rule on the 2 by 2
            // normal equations; a near-singular system scores infinity instead.
            double gateAmplitude = (d * c - e * b) / determinant;
            double spanAmplitude = (e * a - d * b) / determinant;
            double error = 0;
            for (int k = 0; k < 95; k++)
            {
                double residual = model[k] - gateAmplitude * band[k] - spanAmplitude * shoulder[k];
                // Smooth absolute error: residuals well above .03 count roughly linearly, which
                // limits the pull of outliers.
                error += Math.Sqrt(.0009 + residual * residual);
            }
            return error;
        }
        double current = Error();
        // Coordinate search: each parameter tries one step either way and keeps any improvement,
        // then its step shrinks by .65. After 8 rounds the center step is about .0013.
        for (int round = 0; round < 8; round++)
            for (int i = 0; i < 3; i++)
            {
                double value = p[i], chosen = value;
                for (int sign = -1; sign <= 1; sign += 2)
                {
                    p[i] = value + sign * step[i];
                    // Moves outside these bounds are never evaluated.
                    if (Math.Abs(p[0] - center) > .22 || p[1] < .75 || p[1] > 1.3 || p[2] < .045 || p[2] > .18) continue;
                    double next = Error();
                    if (next < current) { current = next; chosen = p[i]; }
                }
                p[i] = chosen; step[i] *= .65;
            }
        return p[0];
    }
    /// <summary>
    /// Largest of the three components; it is called on absolute values.
    /// </summary>
    private static float MaxComponent(this Vector3 v) => Math.Max(v.X, Math.Max(v.Y, v.Z));
}
