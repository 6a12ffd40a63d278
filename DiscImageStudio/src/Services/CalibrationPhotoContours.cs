using System.Collections.Generic;
using DiscImageStudio.Core.Calibration;

namespace DiscImageStudio.Services
{
    /// <summary>Outer and inner boundaries of one photographed disc.</summary>
    public sealed record CalibrationPhotoContours(
        IReadOnlyList<CalibrationPoint> Outer,
        IReadOnlyList<CalibrationPoint> Hole);
}
