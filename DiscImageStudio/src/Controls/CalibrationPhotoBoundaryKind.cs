/*
 * Names the two boundaries a calibration photo can mark: OuterEdge and CenterHole.
 */
namespace DiscImageStudio.Controls
{
    public enum CalibrationPhotoBoundaryKind
    {
        OuterEdge = 0,
        CenterHole = 1,
    }
}
