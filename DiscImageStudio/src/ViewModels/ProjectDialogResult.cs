using DiscImageStudio.Core;

namespace DiscImageStudio.ViewModels;

/// <summary>
/// Values returned by the project dialog.
/// </summary>
public sealed record ProjectDialogResult(
    string Name,
    OpticalDiscFamily Family,
    double InnerRadiusMm,
    double OuterRadiusMm,
    long Sectors,
    double PitchLinear,
    double PitchQuadratic,
    double PitchCubic,
    string SavePath,
    bool BluRayInvertMapping = false);
