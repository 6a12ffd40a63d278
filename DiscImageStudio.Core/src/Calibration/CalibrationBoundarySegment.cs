/*
 * Holds an Id with an ordered list of calibration points.
 */
namespace DiscImageStudio.Core.Calibration;

public sealed record CalibrationBoundarySegment(int Id, IReadOnlyList<CalibrationPoint> Points);
