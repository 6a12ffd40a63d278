namespace DiscImageStudio.Controls;

/// <summary>
/// One calibrated trace point in mechanical coordinates.
/// </summary>
public sealed record CalibrationTracePoint(int Arm, int Index, double XMm, double YMm);
