using System.Windows;

namespace DiscImageStudio.Controls;

/// <summary>
/// Separate record types never compare equal to each other, even with identical values.
/// </summary>
public sealed record CalibrationPhotoBoundaryPoint(CalibrationPhotoBoundaryKind Boundary, int Index, double X, double Y);
public sealed record CalibrationBoundaryEdit(CalibrationPhotoBoundaryKind Boundary, int Index, double X, double Y);
/// <summary>
/// One calibrated trace point in mechanical coordinates.
/// </summary>
public sealed record CalibrationTracePoint(int Arm, int Index, double XMm, double YMm);
