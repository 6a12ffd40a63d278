/*
 * Pairs one ring's index with the calibration points collected for it.
 */
namespace DiscImageStudio.Core.Calibration;

public sealed record CalibrationRingArcDraft(int RingIndex, IReadOnlyList<CalibrationPoint> Points);
