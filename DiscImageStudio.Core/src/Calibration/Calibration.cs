/*
 * Fits a target's inner and outer radius to measured turn angles of short radial arcs. Fit
 * validates the inputs, turns each confirmed observation into a Datum holding its progress range,
 * pattern angles and an implied mean radius, and then gets first estimates from a straight-line
 * fit of squared radius against progress. Gauss-Newton steps refine those estimates, and each arc
 * is then checked against the fitted radii. Every early exit goes through Failure, so only the
 * final return carries corrected parameters.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using DiscImageStudio.Core.Media;

namespace DiscImageStudio.Core.Calibration;

/// <summary>
/// One user measurement of a radial arc. Its BandIndex selects an entry of the target's
/// RadialArcDashes, and only entries with all three confirmation flags set feed the fit.
/// </summary>
public sealed record CalibrationRadialArcObservation(
    int BandIndex,
    double SpanDegrees,
    CalibrationArcBendDirection Direction,
    bool IsComplete,
    bool SingleTurnConfirmed,
    bool MonotonicConfirmed,
    double? ApparentRadiusMm = null);

public enum CalibrationRadialArcFitStatus
{
    Success,
    InsufficientData,
    Ambiguous,
    Inconsistent,
}

/// <summary>
/// Succeeded needs both the Success status and non-null Corrected parameters.
/// </summary>
public sealed record CalibrationRadialArcFitResult(
    CalibrationRadialArcFitStatus Status,
    CalibrationParameters? Corrected,
    double RmsDegrees,
    string Message)
{
    public bool Succeeded => Status == CalibrationRadialArcFitStatus.Success && Corrected != null;
}

public static class CalibrationRadialArcFitter
{
    /// <summary>
    /// Throws on bad arguments or malformed measurements; any problem with the measurements
    /// themselves comes back as a non-success status with a message.
    /// </summary>
    public static CalibrationRadialArcFitResult Fit(
        CalibrationTarget target,
        IReadOnlyList<CalibrationRadialArcObservation> observations,
        double angularToleranceDegrees = 3.0,
        double radiusToleranceMm = 1.0,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(observations);
        cancellationToken.ThrowIfCancellationRequested();
        if (!target.HasRadialArcDashes || target.Parameters.Kind != CalibrationKind.Grid)
            throw DiagnosticMessage.Argument($"当前标靶没有用于测量的短圆弧。", nameof(target));
        if (!double.IsFinite(angularToleranceDegrees) || angularToleranceDegrees <= 0 || angularToleranceDegrees > 30)
            throw new ArgumentOutOfRangeException(nameof(angularToleranceDegrees));
        if (!double.IsFinite(radiusToleranceMm) || radiusToleranceMm <= 0)
            throw new ArgumentOutOfRangeException(nameof(radiusToleranceMm));
        // Rejects more observations than dashes, null entries and repeated band indices before any
        // are examined singly.
        if (observations.Count > target.RadialArcDashes.Count || observations.Any(o => o is null) ||
            observations.Select(o => o.BandIndex).Distinct().Count() != observations.Count)
            throw DiagnosticMessage.Argument($"短圆弧编号无效或重复。", nameof(observations));
        var geometry = new CalibrationGeometry(target.Parameters);
        var data = new List<Datum>();
        foreach (var observation in observations)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The unsigned cast makes a negative BandIndex fail the same bound as one that is too
            // large.
            if ((uint)observation.BandIndex >= (uint)target.RadialArcDashes.Count ||
                !Enum.IsDefined(observation.Direction) || !double.IsFinite(observation.SpanDegrees) ||
                observation.SpanDegrees <= 0 || observation.SpanDegrees >= 360 ||
                observation.ApparentRadiusMm is { } reference && (!double.IsFinite(reference) || reference < 7.5 || reference > 60))
                throw DiagnosticMessage.Argument($"短圆弧测量值无效。", nameof(observations));
            // Observations without all three confirmations are validated but then left out of the
            // fit.
            if (!observation.IsComplete || !observation.SingleTurnConfirmed || !observation.MonotonicConfirmed) continue;
            var dash = target.RadialArcDashes[observation.BandIndex];
            double span = observation.SpanDegrees * Math.PI / 180.0;
            double generated = 2.0 * dash.HalfAngleRadians;
            double tolerance = angularToleranceDegrees * Math.PI / 180.0;
            // With a 3° tolerance, a 20° pattern measured as 16° gives 16 + 3 < 20, so the arc is
            // Inconsistent.
            if (span + tolerance < generated)
                return Failure(CalibrationRadialArcFitStatus.Inconsistent, "测得的短弧短于图案本身，请检查是否标到了完整两端。");
            // An unknown bend is allowed only when the measured span exceeds the pattern by at
            // most the tolerance. In that case the sign below is 0 and the excess is dropped.
            if (observation.Direction == CalibrationArcBendDirection.Unknown && span - generated > tolerance)
                return Failure(CalibrationRadialArcFitStatus.Ambiguous, "请确认每一段从内向外的弯曲方向。仅凭弧长可能有多个解。");
            double innerProgress = geometry.ProgressAtRadius(dash.InnerRadiusMm);
            double outerProgress = geometry.ProgressAtRadius(dash.OuterRadiusMm);
            double centralTurn = geometry.AngleAtRadius(dash.OuterRadiusMm) - geometry.AngleAtRadius(dash.InnerRadiusMm);
            // Clockwise adds the excess of span over the pattern, any other known direction
            // subtracts it, and Unknown adds nothing.
            int sign = observation.Direction == CalibrationArcBendDirection.Unknown ? 0 : observation.Direction == CalibrationArcBendDirection.Clockwise ? 1 : -1;
            double direct = centralTurn + sign * Math.Max(0, span - generated);
            if (outerProgress <= innerProgress || direct <= 0)
                return Failure(CalibrationRadialArcFitStatus.Inconsistent, "短弧转角无法对应有效的盘片半径。");
            // The implied radius is arc length along the track divided by the turn angle.
            double impliedRadius = target.Parameters.TrackLengthMm * (outerProgress - innerProgress) / direct;
            data.Add(new Datum(innerProgress, outerProgress, centralTurn, generated, span, sign, impliedRadius, observation.ApparentRadiusMm));
        }
        // Needs two usable arcs, and the outermost start must lie at least 0.2 of progress beyond
        // the innermost end.
        if (data.Count < 2 || data.Max(d => d.Q0) - data.Min(d => d.Q1) < 0.2)
            return Failure(CalibrationRadialArcFitStatus.InsufficientData, "请确认至少两段相距较远的完整短弧，保留中间的弯曲方向。");
        // Least squares on r² = inner² + q·(outer² − inner²). For inner 20 and outer 40 the
        // intercept is 400 and the slope 1200, so q = 0.5 gives r² = 1000.
        double sx = 0, sy = 0, sxx = 0, sxy = 0;
        foreach (var d in data)
        {
            double x = (d.Q0 + d.Q1) / 2.0, y = d.MeanRadius * d.MeanRadius;
            sx += x; sy += y; sxx += x*x; sxy += x*y;
        }
        double den = data.Count * sxx - sx * sx;
        if (den <= 1e-12) return Failure(CalibrationRadialArcFitStatus.InsufficientData, "短弧位置过于集中。请测量靠内和靠外的短弧。");
        double slope = (data.Count * sxy - sx * sy) / den;
        double intercept = (sy - slope * sx) / data.Count;
        // Both the intercept (inner²) and intercept + slope (outer²) must be positive before
        // taking square roots.
        if (intercept <= 0 || intercept + slope <= 0)
            return Failure(CalibrationRadialArcFitStatus.Inconsistent, "短弧无法对应有效的盘片半径。");
        double inner = Math.Sqrt(intercept), outer = Math.Sqrt(intercept + slope);
        // At most 12 Gauss-Newton steps. Each step models an arc's mean radius as the average of
        // the radii at its two progress ends.
        for (int iteration = 0; iteration < 12; iteration++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            double jrr = 0, jrq = 0, jqq = 0, gr = 0, gq = 0;
            foreach (var d in data)
            {
                double ri = Math.Sqrt((1 - d.Q0) * inner * inner + d.Q0 * outer * outer);
                double ro = Math.Sqrt((1 - d.Q1) * inner * inner + d.Q1 * outer * outer);
                double residual = (ri + ro) / 2.0 - d.MeanRadius;
                // dri and dro are the partial derivatives of the modelled mean radius with respect
                // to inner and outer.
                double dri = inner * ((1 - d.Q0) / ri + (1 - d.Q1) / ro) / 2.0;
                double dro = outer * (d.Q0 / ri + d.Q1 / ro) / 2.0;
                jrr += dri * dri; jrq += dri * dro; jqq += dro * dro;
                gr += dri * residual; gq += dro * residual;
            }
            // The 2×2 normal equations are solved by Cramer's rule, so a near-singular determinant
            // is a failure.
            double det = jrr * jqq - jrq * jrq;
            if (!double.IsFinite(det) || det <= 1e-14) return Failure(CalibrationRadialArcFitStatus.Inconsistent, "短弧无法稳定确定两个半径。");
            double deltaInner = (jqq * gr - jrq * gq) / det;
            double deltaOuter = (jrr * gq - jrq * gr) / det;
            inner -= deltaInner; outer -= deltaOuter;
            // Each step must keep the radii finite, ordered, and within 7.5 to 60 mm.
            if (!double.IsFinite(inner) || !double.IsFinite(outer) || inner < 7.5 || outer > 60 || outer <= inner)
                return Failure(CalibrationRadialArcFitStatus.Inconsistent, "短弧结果超出实体盘片范围，请检查方向和两端。");
            if (Math.Max(Math.Abs(deltaInner), Math.Abs(deltaOuter)) < 1e-10) break;
        }
        double sumSquared = 0, worst = 0;
        foreach (var d in data)
        {
            double ri = Math.Sqrt((1 - d.Q0) * inner * inner + d.Q0 * outer * outer);
            double ro = Math.Sqrt((1 - d.Q1) * inner * inner + d.Q1 * outer * outer);
            // An optional radius from the photo must agree with the fitted mean radius within
            // radiusToleranceMm.
            if (d.ApparentRadius is { } reference && Math.Abs((ri + ro) / 2.0 - reference) > radiusToleranceMm)
                return Failure(CalibrationRadialArcFitStatus.Inconsistent, "短弧位置与照片不一致，请检查圈号或照片矫正。");
            double intrinsic = target.Parameters.TrackLengthMm * (d.Q1 - d.Q0) / ((ri + ro) / 2.0) - d.GeneratedAngle;
            double turnRi = geometry.AtProgress(d.Q0).Item1;
            double turnRo = geometry.AtProgress(d.Q1).Item1;
            // These are end slopes from the fitted radii against the first item of AtProgress.
            // Opposite signs, both above the tolerance, mean the arc may fold back.
            double slopeRi = target.Parameters.TrackLengthMm * (1 / ri - 1 / turnRi) * (d.Q1 - d.Q0);
            double slopeRo = target.Parameters.TrackLengthMm * (1 / ro - 1 / turnRo) * (d.Q1 - d.Q0);
            double tangentTolerance = angularToleranceDegrees * Math.PI / 180.0;
            if (slopeRi * slopeRo < 0 && Math.Min(Math.Abs(slopeRi), Math.Abs(slopeRo)) > tangentTolerance)
                return Failure(CalibrationRadialArcFitStatus.Ambiguous, "拟合结果显示短弧内部可能折返，无法从总角度可靠确定半径。");
            // The error compares the measured span with the stored pattern angle plus the signed
            // (or, for Unknown, absolute) fitted excess, converted to degrees.
            double error = (d.IntrinsicAngle + (d.Sign == 0 ? Math.Abs(intrinsic) : d.Sign * intrinsic) - d.MeasuredAngle) * 180.0 / Math.PI;
            sumSquared += error * error; worst = Math.Max(worst, Math.Abs(error));
        }
        double rms = Math.Sqrt(sumSquared / data.Count);
        // The fit fails if any single arc misses by more than the tolerance, even when the RMS is
        // small.
        if (!double.IsFinite(rms) || worst > angularToleranceDegrees)
            return Failure(CalibrationRadialArcFitStatus.Inconsistent, "各段短弧不一致，请重新核对完整轮廓和弯曲方向。");
        // Only the two radii change in the returned parameters, and the message is empty on
        // success.
        return new CalibrationRadialArcFitResult(CalibrationRadialArcFitStatus.Success, target.Parameters with { InnerRadiusMm = inner, OuterRadiusMm = outer }, rms, "");
    }
    /// <summary>
    /// Null parameters and infinite RMS keep Succeeded false.
    /// </summary>
    private static CalibrationRadialArcFitResult Failure(CalibrationRadialArcFitStatus status, string message) =>
        new(status, null, double.PositiveInfinity, message);
    /// <summary>
    /// The values are stored in the order they are passed at construction. GeneratedAngle receives
    /// the central turn and IntrinsicAngle receives the pattern's own angle.
    /// </summary>
    private readonly record struct Datum(double Q0, double Q1, double GeneratedAngle, double IntrinsicAngle, double MeasuredAngle, int Sign, double MeanRadius, double? ApparentRadius);
}
