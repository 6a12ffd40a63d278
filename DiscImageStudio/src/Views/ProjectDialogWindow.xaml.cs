using System.IO;
using System.Threading.Tasks;
using System.Windows;
using DiscImageStudio.Localization;
using DiscImageStudio.ViewModels;
using Microsoft.Win32;

namespace DiscImageStudio.Views;

/// <summary>
/// The new-project and project-settings dialog. It answers the view model's hooks: the save
/// folder picker, the preset name dialog, closing on confirm and the question before a preset
/// overwrites the geometry being edited.
/// </summary>
public partial class ProjectDialogWindow : Window
{
    private ProjectDialogWindow(ProjectDialogViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.PickSaveDirectory = PickSaveDirectory;
        viewModel.ShowPresetSaveDialog = () => PresetSaveDialog.Show(this);
        viewModel.CloseWithConfirm = () => DialogResult = true;
        viewModel.ConfirmPresetSwitch = ConfirmPresetSwitch;

        // Escape answers an open confirmation before it can cancel the dialog.
        PreviewKeyDown += (_, e) =>
        {
            if (Confirm.HandleKeyDown(e.Key))
                e.Handled = true;
        };
        SourceInitialized += (_, _) => WindowCorners.Apply(this);
    }

    /// <summary>
    /// Shows the dialog over the owner and returns the confirmed values, or null when the user
    /// cancels. In edit mode the caller fills the geometry fields before calling this.
    /// </summary>
    public static ProjectDialogResult? Show(Window owner, ProjectDialogViewModel viewModel)
        => new ProjectDialogWindow(viewModel) { Owner = owner }.ShowDialog() == true ? viewModel.Result : null;

    /// <summary>Starts in the current folder when it exists; null when the user cancels.</summary>
    private string? PickSaveDirectory(string current)
    {
        var dialog = new OpenFolderDialog { Title = L.T("选择保存位置") };
        if (Directory.Exists(current))
            dialog.InitialDirectory = current;
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    }

    private Task<bool> ConfirmPresetSwitch(ProjectTemplateTile tile)
        => Confirm.ShowAsync(L.T("应用预设"), L.F($"“{tile.Title}”会覆盖当前的几何参数。"), L.T("应用"));
}
