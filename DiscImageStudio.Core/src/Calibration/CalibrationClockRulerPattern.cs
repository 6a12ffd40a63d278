/*
 * Defines the reference-six clock ruler pattern: which parameters it supports, its period length,
 * its pilot ink profile and ink rings at six stations.
 */
namespace DiscImageStudio.Core.Calibration;

public static class CalibrationClockRulerPattern
{
    public const int PeriodBytes = 2058;
    public const double InkHalfWidth = .006;
    public const double GutterHalfWidth = .0095;
    public static bool Supports( CalibrationParameters parameters) =>
        parameters.Kind == CalibrationTargetKind.ReferenceSix &&
        parameters.LinearDensity == 1200 &&
        parameters.Sectors is >= 315_000 and <= 382_500 &&
        parameters.OuterRadiusMm > 40 &&
        parameters.OuterRadiusMm <= 60;

    /// <summary>
    /// For the 1200 density that Supports accepts, 2058 × 1200 / 176 400 = 14 mm.
    /// </summary>
    public static double PeriodLengthMm( CalibrationParameters parameters) =>
        PeriodBytes * parameters.LinearDensity / 176_400;

    /// <summary>
    /// About 0.981 at phase 0, 0.5 at ±π/2 and 0.019 at π.
    /// </summary>
    public static double PilotInkFraction( double phaseRadians) =>
        .5 + (Math.Cos( phaseRadians) - Math.Cos( 3 * phaseRadians) / 6) / Math.Sqrt( 3);

    internal static IReadOnlyList< CalibrationRing> AddressRings( CalibrationGeometry geometry) => Array.AsReadOnly(
        Stations.Select(( q, i) =>
        {
            // Each ring's center and width come from the first AtProgress component at station ±
            // InkHalfWidth.
            double inner = geometry.AtProgress( q - InkHalfWidth).Item1, outer = geometry.AtProgress( q + InkHalfWidth).Item1;
            return new CalibrationRing( i, (inner + outer) / 2, outer - inner);
        }).ToArray());

    public static IReadOnlyList< double> Stations { get; } = Array.AsReadOnly( new[] { .05, .18, .35, .55, .74, .92});
}
