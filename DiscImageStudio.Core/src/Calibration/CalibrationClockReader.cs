/*
 * Reads a clock ruler from a photo by sampling 16 overlapping sector fans of radial rays through
 * the samplePhoto callback, passing each fan to CalibrationClockGates.Find and
 * CalibrationClockSectorReader.Read, and keeping the sectors that yield a reading. Combine then
 * rejects sets whose radii disagree, and otherwise replaces the target's inner and outer radii
 * with an average weighted by angular coverage. The remaining methods are small numeric helpers.
 */
using System.Numerics;

namespace DiscImageStudio.Core.Calibration;

public static class CalibrationClockReader
{
    internal const int Rays = 49;
    internal const double StartMm = 21.5, StepMm = 0.02;
    /// <summary>
    /// Radius of a sample index along a ray. Read takes 1916 samples, from 21.5 mm to 21.5 + 1915 ×
    /// 0.02 = 59.8 mm, so a canvas radius of at least 60 mm holds every sample.
    /// </summary>
    internal static double Radius( int index) => StartMm + index * StepMm;

    public static CalibrationClockResult Read(
        CalibrationTarget target,
        double canvasRadiusMm,
        Func< double, double, Vector3> samplePhoto,
        double? preferredAngleDegrees = null,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull( target);
        ArgumentNullException.ThrowIfNull( samplePhoto);
        token.ThrowIfCancellationRequested();
        if ( !target.HasClockRuler || !double.IsFinite( canvasRadiusMm) || canvasRadiusMm < 60)
            return new( CalibrationClockStatus.InsufficientEvidence, null, Array.Empty<CalibrationClockSector>());
        // Brings the preferred angle into [0, 360): −30 gives (−30 + 360) % 360 = 330. A missing
        // or non-finite angle starts at 0.
        double first = preferredAngleDegrees is double p && double.IsFinite( p) ? (p % 360 + 360) % 360 : 0;
        var readings = new List< CalibrationClockSector>();
        for ( int sector = 0; sector < 16; sector++)
        {
            token.ThrowIfCancellationRequested();
            double center = (first + sector * 22.5) % 360;
            var rays = new Vector3[ Rays][];
            for ( int r = 0; r < Rays; r++)
            {
                token.ThrowIfCancellationRequested();
                var (s, c) = Math.SinCos(( center - 22 + 44.0 * r / 48) * Math.PI / 180); var ray = new Vector3[ 1916];
                for ( int i = 0; i < ray.Length; i++)
                    ray[ i] = samplePhoto( Radius( i) * c, Radius( i) * s);
                rays[ r] = ray;
            }
            // A sector is dropped when it has no gates or when the sector reader returns null, so
            // readings can hold anywhere from 0 to 16 entries.
            var gates = CalibrationClockGates.Find( rays, token);
            if ( gates is null)
                continue;
            var sectorResult = CalibrationClockSectorReader.Read( rays, gates, center, target.Parameters, token);
            if ( sectorResult is not null)
                readings.Add( sectorResult);
        }
        return Combine( target.Parameters, readings);
    }

    internal static CalibrationClockResult Combine( CalibrationParameters original, List< CalibrationClockSector> readings)
    {
        if ( readings.Count == 0)
            return new( CalibrationClockStatus.InsufficientEvidence, null, Array.Empty<CalibrationClockSector>());
        var coverage = ApportionCoverage( readings);
        // A spread above 0.035 mm in either radius rejects the whole set; the coverage list is
        // still returned, with null parameters.
        if ( readings.Max( v => v.InnerRadiusMm) - readings.Min( v => v.InnerRadiusMm) > .035 ||
             readings.Max( v => v.OuterRadiusMm) - readings.Min( v => v.OuterRadiusMm) > .035)
            return new( CalibrationClockStatus.ConflictingSectors, null, coverage);
        // Every reading covers a 45-degree arc, so the weight is positive. With all 16 sectors
        // present, each contributes 22.5 and the weight is 360.
        double weight = coverage.Sum( v => v.ContributionDegrees);
        var parameters = original with
        {
            InnerRadiusMm = coverage.Sum( v => v.InnerRadiusMm * v.ContributionDegrees) / weight,
            OuterRadiusMm = coverage.Sum( v => v.OuterRadiusMm * v.ContributionDegrees) / weight,
        };
        return new( CalibrationClockStatus.Success, parameters, coverage);
    }

    /// <summary>
    /// Cuts the circle at every arc edge (center ± 22.5) and shares each piece equally among the
    /// readings whose arc holds its midpoint. For centers 0 and 22.5, the piece 0–22.5 is split
    /// 11.25 each, 22.5–45 goes to the second and 337.5–360 to the first, so each gets 33.75, for
    /// 67.5 in total.
    /// </summary>
    private static IReadOnlyList< CalibrationClockSector> ApportionCoverage( List< CalibrationClockSector> readings)
    {
        var boundaries = new SortedSet< double>{ 0, 360};
        foreach ( var reading in readings)
        {
            boundaries.Add(( reading.CenterDegrees - 22.5 + 360) % 360);
            boundaries.Add(( reading.CenterDegrees + 22.5) % 360);
        }
        var weights = new double[ readings.Count];
        double previous = 0;
        foreach ( double next in boundaries)
        {
            double span = next - previous, middle = (previous + next) / 2;
            previous = next;
            if ( span < 1e-10)
                continue;
            var containing = Enumerable.Range( 0, readings.Count)
                .Where( i => Math.Abs( Math.IEEERemainder( middle - readings[ i].CenterDegrees, 360)) < 22.5).ToArray();
            foreach ( int i in containing)
                weights[ i] += span / containing.Length;
        }
        return Array.AsReadOnly( Enumerable.Range( 0, readings.Count)
            .Select( i => readings[ i] with { ContributionDegrees = weights[ i]}).ToArray());
    }

    /// <summary>
    /// Sorts the caller's span in place and averages the two middle elements, which are the same
    /// element for odd lengths: [3,1,2] gives 2, and [1,2,3,4] gives 2.5.
    /// </summary>
    internal static double Median( Span< double> values)
    {
        values.Sort();
        return (values[ ( values.Length - 1) / 2] + values[ values.Length / 2]) / 2;
    }

    /// <summary>
    /// Least-squares fit y ≈ slope·x + intercept; it needs two distinct x values, or the slope
    /// denominator is zero.
    /// </summary>
    internal static (double Slope, double Intercept) Line( ReadOnlySpan< double> x, ReadOnlySpan< double> y)
    {
        double sx = 0, sy = 0, sxx = 0, sxy = 0;
        for ( int i = 0; i < x.Length; i++)
        {
            sx += x[ i];
            sy += y[ i];
            sxx += x[ i] * x[ i];
            sxy += x[ i] * y[ i];
        }
        double m = (sxy - sx * sy / x.Length) / (sxx - sx * sx / x.Length);
        return ( m, (sy - m * sx) / x.Length);
    }

    internal static void Detrend( Span< double> samples, bool quadratic = false)
    {
        int n = samples.Length;
        // Indices are centered at (n−1)/2, and meanSquare = (n²−1)/12 is their mean square: n = 3
        // gives x = −1, 0, 1 and 2/3. Because 1, x and x² − meanSquare are orthogonal over these
        // indices, each coefficient is its own projection.
        double mean = (n - 1) / 2.0, meanSquare = ((double)n * n - 1) / 12.0;
        double z0 = 0, z1 = 0, z2 = 0, denom = 0;
        for ( int i = 0; i < n; i++)
        {
            double x = i - mean, q = x * x - meanSquare;
            z0 += samples[ i]; z1 += samples[ i] * x;
            if ( quadratic)
            {
                z2 += samples[ i] * q;
                denom += q * q;
            }
        }
        z1 /= n * meanSquare; z2 = quadratic ? z2 / denom : 0;
        for ( int i = 0; i < n; i++)
        {
            double x = i - mean;
            samples[ i] -= z0 / n + z1 * x + z2 * (x * x - meanSquare);
        }
    }
    /// <summary>
    /// Polynomial approximation of the standard normal CDF: p is the tail beyond |x|, and it is
    /// mirrored for positive x.
    /// </summary>
    internal static double Cdf( double x)
    {
        double a = Math.Abs( x), t = 1 / (1 + 0.2316419 * a);
        double p = .3989422804014327 * Math.Exp( -.5 * a * a) * t * (.31938153 + t * (-.356563782 + t * (1.781477937 + t * (-1.821255978 + t * 1.330274429))));
        return x < 0 ? p : 1 - p;
    }
    internal static double Dot( ReadOnlySpan< double> a, ReadOnlySpan< double> b)
    {
        double s = 0;
        for ( int i = 0; i < a.Length; i++)
            s += a[ i] * b[ i];
        return s;
    }
}
