using DiscImageStudio.Core;

namespace DiscImageStudio.ViewModels;

/// <summary>
/// Request to open the project dialog, either to edit the current project
/// or to start a new one with an optional preselected family and preset.
/// </summary>
public sealed record ProjectDialogRequest(
    bool EditMode,
    OpticalDiscFamily? PreselectFamily = null,
    string? PresetId = null);
