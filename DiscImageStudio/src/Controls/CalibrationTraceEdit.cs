namespace DiscImageStudio.Controls;

/// <summary>
/// Edit of one calibration trace point; <c>Remove</c> marks the point for removal.
/// </summary>
public sealed record CalibrationTraceEdit(int Arm, int Index, double XMm, double YMm, bool Remove = false, int? InsertBeforeIndex = null);
