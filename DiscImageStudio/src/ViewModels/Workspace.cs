/*
 * Seven workspaces, numbered from Home at 0 to CalibrationBurn at 6.
 */
namespace DiscImageStudio.ViewModels
{
    public enum Workspace
    {
        Home = 0,
        Design = 1,
        Preview = 2,
        Export = 3,
        Burn = 4,
        Calibration = 5,
        CalibrationBurn = 6,
    }
}
