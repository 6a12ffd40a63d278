/*
 * Records one weighted corner point, identified by cell id and index, at X and Y.
 */
namespace DiscImageStudio.Core.Calibration;

public sealed record CalibrationObservation(
    string CellId,
    int CornerIndex,
    double X,
    double Y,
    double Weight = 1.0);
