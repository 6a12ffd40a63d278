using System;

namespace DiscImageStudio.Core.Calibration;

/// <summary>A labeled physical point on a prepared calibration test pattern.</summary>
/// <param name="CellId">Source-model cell identifier.</param>
/// <param name="CornerIndex">Zero-based corner order within the cell.</param>
/// <param name="X">Measured disc X coordinate in millimeters.</param>
/// <param name="Y">Measured disc Y coordinate in millimeters.</param>
/// <param name="Weight">Relative confidence in the measured point.</param>
public sealed record CalibrationObservation(
    string CellId,
    int CornerIndex,
    double X,
    double Y,
    double Weight = 1.0);

/// <summary>Bounded search and robustness controls for a calibration fit.</summary>
/// <param name="SearchCenter">
/// Optional known parameters used to seed the search; they must be compatible
/// with the fitted target.
/// </param>
/// <param name="RadiusRangeMm">
/// Radius search range in millimeters; must lie in (0, 5].
/// </param>
/// <param name="HuberDeltaMm">
/// Robust scoring threshold in millimeters; must lie in (0, 10].
/// </param>
/// <param name="MaxCandidates">Number of candidates to keep; must lie in [1, 20].</param>
/// <param name="FitDvdPitch">Estimate DVD pitch from measurements.</param>
/// <param name="PitchCoefficientRange">
/// Maximum fractional DVD track-pitch change searched around its seed; must lie in (0, 10].</param>
/// <param name="AdaptiveRobustScale">Adapts the robust threshold to the image scale.</param>
/// <param name="AutoRange">High-density profile control; unset by default.</param>
public sealed record CalibrationFitOptions(
    CalibrationParameters? SearchCenter = null,
    double RadiusRangeMm = 0.020,
    double HuberDeltaMm = 0.8,
    int MaxCandidates = 8,
    bool FitDvdPitch = true,
    double PitchCoefficientRange = 0.05,
    bool AdaptiveRobustScale = false,
    bool? AutoRange = null)
{
    /// <summary>
    /// Throws ArgumentException for any out-of-range control. A SearchCenter is checked against the
    /// target only when one is given.
    /// </summary>
    public void Validate(CalibrationTarget target)
    {
        // IsFinite comes before each range test because NaN fails both comparisons and would
        // otherwise pass. Each range is open at zero and closed at its top, so a RadiusRangeMm of
        // 5 passes and 0 does not.
        if (!double.IsFinite(RadiusRangeMm) || RadiusRangeMm is <= 0 or > 5
            || !double.IsFinite(HuberDeltaMm) || HuberDeltaMm is <= 0 or > 10
            || MaxCandidates is < 1 or > 20
            || !double.IsFinite(PitchCoefficientRange) || PitchCoefficientRange is <= 0 or > 10)
            throw new ArgumentException(
                "搜索半径范围应在 0–5 mm 内，控制点容差应在 0–10 mm 内，轨距系数搜索范围应在 0–10 内。");
        // Compatibility depends on the target, so the record alone cannot check it.
        if (SearchCenter is not null)
            target.ValidateCompatible(SearchCenter);
    }
}
