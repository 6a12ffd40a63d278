/*
 * Record pairing an arm index with the calibration points read for it.
 */
namespace DiscImageStudio.Core.Calibration;

public sealed record CalibrationCrossTrace(int ArmIndex, IReadOnlyList<CalibrationPoint> Points);
