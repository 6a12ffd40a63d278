using DiscImageStudio.Core;

namespace DiscImageStudio.ViewModels;

/// <summary>
/// Request to open the project dialog, either to edit the current project
/// or to start a new one with an optional preselected family and preset.
/// Editing passes the current project's name and folder.
/// </summary>
public sealed record ProjectDialogRequest(
    bool EditMode,
    OpticalDiscFamily? PreselectFamily = null,
    string? PresetId = null,
    string? ProjectName = null,
    string? ProjectDirectory = null);
