/*
 * Holds tuning settings for a calibration fit and checks them against fixed ranges before use. A
 * search center, when one is given, must also be compatible with the target.
 */
namespace DiscImageStudio.Core.Calibration;

public sealed record CalibrationFitOptions(
    CalibrationParameters? SearchCenter = null,
    double RadiusRangeMm = 0.02,
    double HuberDeltaMm = 0.8,
    int MaxCandidates = 8,
    bool FitDvdPitch = true,
    double PitchCoefficientRange = 0.05,
    bool AdaptiveRobustScale = false,
    bool? AutoRange = null)
{
    public void Validate(CalibrationTarget target)
    {
        // Each range is open at zero and closed at its top, so a RadiusRangeMm of 5 passes but 0
        // or NaN throws. MaxCandidates must be from 1 to 20.
        if (!double.IsFinite(RadiusRangeMm) || RadiusRangeMm <= 0 || RadiusRangeMm > 5 ||
            !double.IsFinite(HuberDeltaMm) || HuberDeltaMm <= 0 || HuberDeltaMm > 10 ||
            MaxCandidates < 1 || MaxCandidates > 20 ||
            !double.IsFinite(PitchCoefficientRange) ||
            PitchCoefficientRange <= 0 || PitchCoefficientRange > 10)
        {
            throw new ArgumentException(
                "搜索半径范围应在 0–5 mm 内，控制点容差应在 0–10 mm 内，轨距系数搜索范围应在 0–10 内。");
        }

        if (SearchCenter is not null)
            target.ValidateCompatible(SearchCenter);
    }
}
