/*
 * Turns each angle-sweep station into a black/white tone lookup over full-track progress. Create
 * builds one station per wide address band, setting its progress window and its virtual-radius
 * endpoints. The sampler steps each station's phase in half-turns through ProgressAtPhase and
 * records a sorted list of tone switches, each station ending in a null gap marker. Samples are
 * answered by binary search, falling back to black inside a band and white outside.
 */
namespace DiscImageStudio.Core.Calibration;

public sealed class CalibrationAngleSweepStation
{
    private readonly double _trackLength;
    /// <summary>
    /// Change of the squared virtual radius per unit of station progress.
    /// </summary>
    private readonly double _squaredSlope;
    public double StartProgress { get; }
    public double EndProgress { get; }
    public double StartVirtualRadiusMm { get; }
    public double EndVirtualRadiusMm { get; }

    private CalibrationAngleSweepStation(
        double start, double end, double inner, double outer, double length)
    {
        StartProgress = start;
        EndProgress = end;
        StartVirtualRadiusMm = inner;
        EndVirtualRadiusMm = outer;
        _trackLength = length;
        // Equals (outer² − inner²)/(end − start), so the squared radius rises linearly from inner²
        // to outer²; e.g. inner 20, outer 22 over 0.1 progress gives 84/0.1 = 840.
        _squaredSlope = (outer - inner) * (outer + inner) / (end - start);
    }

    /// <summary>
    /// Sweep phase (radians) reached at the given progress.
    /// </summary>
    public double PhaseAt(double progress) =>
        2 * _trackLength * (progress - StartProgress)
            / (StartVirtualRadiusMm + VirtualRadiusAt(progress));

    /// <summary>Virtual radius over station progress; its square is linear in progress.</summary>
    public double VirtualRadiusAt(double progress)
    {
        // This is how far the squared radius has grown since StartProgress; at EndProgress it
        // equals outer² − inner², so the root gives EndVirtualRadiusMm.
        var restored = (progress - StartProgress) * _squaredSlope;
        return Math.Sqrt(StartVirtualRadiusMm * StartVirtualRadiusMm + restored);
    }

    /// <summary>
    /// Exact inverse of PhaseAt, which is L times the integral of 1/R over progress: with c = θ/L,
    /// 2LΔ/(R0 + R) = θ solves to Δ = c·R0 + s·c²/4. Example: L = 1000, R0 = 20, s = 840 and θ = π
    /// give c ≈ 0.00314 and Δ ≈ 0.0628 + 0.0021 ≈ 0.065.
    /// </summary>
    internal double ProgressAtPhase(double radians)
    {
        var complement = radians / _trackLength;
        return StartProgress + complement * (StartVirtualRadiusMm + 0.25 * _squaredSlope * complement);
    }

    /// <summary>
    /// IEEERemainder folds the phase into [−π, π]; [0, π) gives 0 and the rest 255, e.g. 3π/2 folds
    /// to −π/2 and gives 255, matching the sampler's even/odd half-turns.
    /// </summary>
    internal static byte Tone(double radians)
    {
        var phase = Math.IEEERemainder(radians, 2 * Math.PI);
        return phase >= 0 && phase < Math.PI ? (byte)0 : (byte)255;
    }

    internal static IReadOnlyList<CalibrationAngleSweepStation> Create(
        CalibrationTarget target,
        CalibrationGeometry geometry)
    {
        var stations = new CalibrationAngleSweepStation[target.WideAddressBands.Count];
        for (var i = 0; i < stations.Length; i++)
        {
            var band = target.WideBandProgress(i);
            // Trims 14% off each end, so a 0.2–0.3 band yields a station over 0.214–0.286.
            var margin = 0.14 * (band.End - band.Start);
            var start = band.Start + margin;
            var end = band.End - margin;
            // Even bands move the start radius 0.65 lower and the end radius 0.65 higher; odd
            // bands do the opposite.
            var outward = i % 2 == 0 ? 0.65 : -0.65;
            var startGeom = geometry.AtProgress(start);
            var endGeom = geometry.AtProgress(end);
            stations[i] = new CalibrationAngleSweepStation(
                start,
                end,
                startGeom.Item1 - outward,
                endGeom.Item1 + outward,
                target.Parameters.TrackLengthMm);
        }
        return Array.AsReadOnly(stations);
    }
}

public sealed class CalibrationAngleSweepSampler
{
    private readonly (double Start, double End)[] _bands;
    /// <summary>
    /// Each entry holds from its progress until the next; a null luminance marks the gap after a
    /// station. TryGetLuminance's binary search needs ascending progress.
    /// </summary>
    private readonly (double Progress, byte? Luminance)[] _switches;

    public IReadOnlyList<(double Progress, byte? Luminance)> Switches { get; }

    public CalibrationAngleSweepSampler(CalibrationTarget target)
    {
        ArgumentNullException.ThrowIfNull(target);
        if (!target.HasAngleSweep)
            throw new ArgumentException("Expected a v13 angle-sweep target.", nameof(target));
        _bands = Enumerable.Range(0, target.WideAddressBands.Count)
            .Select(target.WideBandProgress).ToArray();
        var switches = new List<(double Progress, byte? Luminance)>();
        foreach (var station in target.AngleSweepStations)
        {
            // Switch k sits at phase k·π, black for even k and white for odd; k = 0 lands on
            // StartProgress, and the loop stops at the first switch at or past EndProgress.
            for (var k = 0; ; k++)
            {
                var progress = station.ProgressAtPhase(k * Math.PI);
                if (progress >= station.EndProgress) break;
                switches.Add((progress, (byte)((k & 1) == 0 ? 0 : 255)));
            }
            // Closes the station so later progress reads as a gap, not the last tone.
            switches.Add((station.EndProgress, null));
        }
        _switches = switches.ToArray();
        Switches = Array.AsReadOnly(_switches);
    }

    /// <summary>
    /// Returns false for the inter-station white gap and true with the sector
    /// tone otherwise.
    /// </summary>
    public bool TryGetLuminance(double fullTrackProgress, out byte luminance)
    {
        // Upper-bound search: lo ends at the first switch past the input, so lo − 1 is the last
        // switch at or before it.
        var lo = 0;
        var hi = _switches.Length;
        while (lo < hi)
        {
            var mid = lo + (hi - lo) / 2;
            if (_switches[mid].Progress <= fullTrackProgress)
                lo = mid + 1;
            else
                hi = mid;
        }

        // Example: switches (0.214, 0), (0.25, 255), (0.286, null); input 0.26 gives lo = 2 and
        // 255, input 0.3 gives lo = 3 and false with white.
        var value = lo == 0 ? (byte?)null : _switches[lo - 1].Luminance;
        luminance = value ?? 255;
        return value is not null;
    }

    /// <summary>
    /// Returns the sector tone inside a station, black elsewhere inside a wide
    /// band and white outside the bands.
    /// </summary>
    public byte Sample(double fullTrackProgress)
    {
        if (TryGetLuminance(fullTrackProgress, out var luminance)) return luminance;
        foreach (var (start, end) in _bands)
        {
            if (start <= fullTrackProgress && fullTrackProgress < end) return 0;
        }
        return 255;
    }

    public byte Sample(long position, long totalUnits)
    {
        // Maps the unit onto [0, 1) progress; position 250 of 1000 samples 0.25.
        if (totalUnits <= 0 || position < 0 || position >= totalUnits)
            throw new ArgumentOutOfRangeException();
        return Sample((double)position / totalUnits);
    }
}
