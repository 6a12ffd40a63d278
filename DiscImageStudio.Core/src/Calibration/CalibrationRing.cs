/*
 * Records a ring's nominal centre radius and width, and an observed ring radius with optional
 * measured points, which are left out of JSON when null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DiscImageStudio.Core.Calibration;

public sealed record CalibrationRing(int RingIndex, double RadiusMm, double WidthMm)
{
    public double InnerRadiusMm => RadiusMm - WidthMm / 2.0;
}

public sealed record CalibrationRingObservation(
    int RingIndex,
    double RadiusMm,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<CalibrationPoint>? Points = null
);
