namespace DiscImageStudio.Core.Calibration;

/// <summary>
/// Calibration points recorded along one arm of a cross trace.
/// </summary>
public sealed record CalibrationCrossTrace(
    int ArmIndex,
    IReadOnlyList<CalibrationPoint> Points);
