using DiscImageStudio.Core.Calibration;

namespace DiscImageStudio.Services;

/// <summary>
///     Calibration-sheet printing position controls work at the printer's 0.5 mm position resolution, while generated patterns are mathematical patterns.
///     Pattern-creation controls support 0.1 mm precision and display one decimal place.
/// </summary>
internal static class CalibrationRadiusDisplay
{
    /// <summary>
    ///     Formats the full generated data-area radius using pattern-parameter display precision.
    /// </summary>
    /// <param name="target">The calibration target whose parameter radii are shown.</param>
    /// <returns>An explanatory radius range label.</returns>
    internal static string Format(CalibrationTarget target)
    {
        CalibrationParameters parameters = target.Parameters;
        // Uses the pattern-parameter input formatting rather than the printer's 0.5 mm position
        // resolution, so this range reads the same as the pattern-creation controls.
        return DiscImageStudio.Localization.L.F($"完整数据区半径（创建图案时）：{ParameterNumberText.ForInput(parameters.InnerRadiusMm)}–{ParameterNumberText.ForInput(parameters.OuterRadiusMm)} mm");
    }
}
