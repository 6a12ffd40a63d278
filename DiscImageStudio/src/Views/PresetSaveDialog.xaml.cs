using System.Windows;
using DiscImageStudio.ViewModels;

namespace DiscImageStudio.Views;

/// <summary>
/// Asks for the name of a new user preset. A blank name is returned as typed: the state rejects
/// it and the project dialog shows why.
/// </summary>
public partial class PresetSaveDialog : Window
{
    private PresetSaveDialog()
    {
        InitializeComponent();
        SourceInitialized += (_, _) => WindowCorners.Apply(this);
    }

    /// <summary>The entered name, or null when the user cancels.</summary>
    public static PresetSaveResult? Show(Window owner)
    {
        var dialog = new PresetSaveDialog { Owner = owner };
        return dialog.ShowDialog() == true ? new PresetSaveResult(dialog.NameBox.Text) : null;
    }

    private void Save_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
