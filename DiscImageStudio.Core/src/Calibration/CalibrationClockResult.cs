/*
 * Records a calibration run's status, corrected parameters and per-sector measurements.
 */
namespace DiscImageStudio.Core.Calibration;

public sealed record CalibrationClockSector(
    double CenterDegrees,
    double InnerRadiusMm,
    double OuterRadiusMm,
    double GateRmsMm,
    double ClockRmsMm,
    int OrderCount)
{
    public double ContributionDegrees { get; init; }
}

public sealed record CalibrationClockResult(CalibrationClockStatus Status, CalibrationParameters Corrected,
    IReadOnlyList<CalibrationClockSector> Sectors)
{
    /// <summary>
    /// Success depends only on Corrected being set, not on Status.
    /// </summary>
    public bool Succeeded => Corrected is not null;
    /// <summary>
    /// Coverage sums each sector's contribution, capped at 360 degrees.
    /// </summary>
    public double CoverageDegrees => Math.Min(360, Sectors.Sum(s => s.ContributionDegrees));
}
