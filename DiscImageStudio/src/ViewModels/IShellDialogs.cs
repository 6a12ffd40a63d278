namespace DiscImageStudio.ViewModels;

/// <summary>The file dialogs the view models ask the main window for.</summary>
public interface IShellDialogs
{
    /// <summary>Image files to import, or null when the user cancels.</summary>
    string[]? PickImages();

    /// <summary>A folder, starting in <paramref name="initialDirectory"/> when it exists; null when the user cancels.</summary>
    string? PickFolder(string title, string? initialDirectory);

    /// <summary>Shows the project dialog over the main window; null when the user cancels.</summary>
    ProjectDialogResult? ShowProjectDialog(ProjectDialogViewModel viewModel);

    /// <summary>
    /// Asks what to do with the unsaved changes of <paramref name="projectName"/>: true saves,
    /// false discards, null stays.
    /// </summary>
    Task<bool?> ConfirmLeaveAsync(string projectName);

    /// <summary>An existing file, starting beside <paramref name="currentPath"/>; null when the user cancels.</summary>
    string? PickFile(string title, string filter, string? currentPath);

    /// <summary>A file to write, proposing <paramref name="currentPath"/>; null when the user cancels.</summary>
    string? PickSaveFile(string title, string filter, string? currentPath);
}
