/*
 * Checks three-point arc marks on radial arc dashes: TrySpan turns a mark's points into a signed
 * angle around the origin, and Validate rejects sessions breaking the target's or photo's limits.
 */
namespace DiscImageStudio.Core.Calibration;

public sealed record CalibrationArcLengthMark(
    int BandIndex,
    IReadOnlyList<CalibrationPoint> Points,
    CalibrationArcBendDirection Direction = CalibrationArcBendDirection.Unknown,
    bool Complete = false)
{
    /// <summary>
    /// Point 0 starts the arc, point 2 ends it and point 1 picks the direction: offsets from point
    /// 0 lie in [0, 360). Angles 0, 30, 90 give +90; 0, 200, 90 give −270. Points within 0.01° of
    /// each other fail.
    /// </summary>
    public static bool TrySpan(IReadOnlyList<CalibrationPoint> points, out double signedDegrees)
    {
        signedDegrees = 0;
        if (points.Count != 3) return false;
        double Angle(int i) => Math.Atan2(points[i].Y, points[i].X) * 180.0 / Math.PI;
        var a0 = Angle(0);
        var clockwise = (Angle(1) - a0 + 360) % 360;
        var counter = (Angle(2) - a0 + 360) % 360;
        if (!double.IsFinite(clockwise + counter) || Math.Min(counter, 360 - counter) < 0.01
            || Math.Min(clockwise, 360 - clockwise) < 0.01 || Math.Abs(clockwise - counter) < 0.01) return false;
        signedDegrees = clockwise < counter ? counter : counter - 360;
        return true;
    }
}

public sealed record CalibrationArcLengthSession(int SelectedBandIndex, IReadOnlyList<CalibrationArcLengthMark> Marks)
{
    internal void Validate(CalibrationTarget target, CalibrationPhotoSession photo)
    {
        var count = target.RadialArcDashes.Count;
        // The uint casts turn negative indices into huge values, so they fail the range checks
        // too.
        if (!target.HasRadialArcDashes
            || !photo.RectificationConfirmed
            || (uint)SelectedBandIndex >= count
            || Marks is null || Marks.Count > count
            || Marks.Any(m => m is null || (uint)m.BandIndex >= count || m.Points is null
                              || m.Points.Count > 3
                              || !Enum.IsDefined(m.Direction)
                              || m.Points.Any(p => p is null || !double.IsFinite(p.X)
                                               || !double.IsFinite(p.Y)
                                               || double.Hypot(p.X, p.Y)
                                               < 7.5
                                               || double.Hypot(p.X, p.Y)
                                               > photo.PhysicalOuterRadiusMm)
                              || m.Complete && !CalibrationArcLengthMark.TrySpan(m.Points, out _))
            || Marks.Select(m => m.BandIndex).Distinct().Count() != Marks.Count)
            throw new ArgumentException("短圆弧量取记录无效。");
    }
}
