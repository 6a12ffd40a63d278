/*
 * Holds the outcome of a calibration angle sweep. Success depends only on whether corrected
 * parameters are present, not on Status.
 */
using System.Runtime.CompilerServices;

namespace DiscImageStudio.Core.Calibration;

public sealed record CalibrationAngleSweepResult(
    CalibrationAngleSweepStatus Status,
    CalibrationParameters? Corrected,
    int StationCount,
    double CoverageDegrees)
{
    public bool Succeeded => Corrected is not null;
    public IReadOnlyList<double> DegreesPerTurnOffset { get; init; } = Array.Empty<double>();
}
