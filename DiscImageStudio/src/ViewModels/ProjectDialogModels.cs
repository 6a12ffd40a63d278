/*
 * Immutable records passed into and returned from the project dialog, plus the name produced by a
 * preset save.
 */
using DiscImageStudio.Core;

namespace DiscImageStudio.ViewModels;

/// <summary>
/// Family and preset stay null unless the caller preselects them.
/// </summary>
public sealed record ProjectDialogRequest(
    bool EditMode,
    OpticalDiscFamily? PreselectFamily = null,
    string? PresetId = null);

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

public sealed record PresetSaveResult(string Name);
