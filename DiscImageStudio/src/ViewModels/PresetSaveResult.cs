namespace DiscImageStudio.ViewModels;

/// <summary>
/// Result of the preset save dialog: the preset name.
/// </summary>
public sealed record PresetSaveResult(string Name);
