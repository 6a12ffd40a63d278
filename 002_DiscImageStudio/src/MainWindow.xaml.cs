using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DiscImageStudio.Localization;
using DiscImageStudio.Services;
using DiscImageStudio.ViewModels;

namespace DiscImageStudio;

/// <summary>
/// The composition root: creates the shared state and the shell, shows the workspace the shell
/// navigates to, and owns the theme and language settings.
/// </summary>
public partial class MainWindow : Window
{
    private readonly AppSettings _settings;
    private readonly AppSettingsStore _settingsStore;
    private readonly DiscParametersState _state;
    private readonly ShellViewModel _shell;

    public MainWindow(AppSettings settings, AppSettingsStore settingsStore)
    {
        _settings = settings;
        _settingsStore = settingsStore;
        _state = new DiscParametersState();
        _shell = new ShellViewModel();

        InitializeComponent();
        DataContext = _shell;
        ToastLayer.ToastList.ItemsSource = _shell.Toasts;
        Stages.StageActivated += _shell.NavigateTo;
        _shell.PropertyChanged += Shell_PropertyChanged;
        ShowWorkspace(_shell.CurrentWorkspace);

        // The choosers show the loaded settings before their handlers are attached, so showing
        // them saves nothing.
        ThemeBox.SelectedIndex = (int)settings.Theme;
        LanguageBox.SelectedValue = L.NormalizeLanguage(settings.Language);
        ThemeBox.SelectionChanged += ThemeBox_SelectionChanged;
        LanguageBox.SelectionChanged += LanguageBox_SelectionChanged;

        // Escape answers an open confirmation wherever the focus is.
        PreviewKeyDown += (_, e) =>
        {
            if (Confirm.HandleKeyDown(e.Key))
                e.Handled = true;
        };
        SourceInitialized += (_, _) => WindowCorners.Apply(this);
    }

    private void Shell_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.CurrentWorkspace))
            ShowWorkspace(_shell.CurrentWorkspace);
    }

    /// <summary>
    /// The Home, Design, Preview and Export views join here with the issues that bring them; Burn
    /// and Calibration have no view in these sources, so they show an empty area.
    /// </summary>
    private void ShowWorkspace(Workspace workspace)
    {
        WorkspaceHost.Content = workspace switch
        {
            // Burn and Calibration stay empty.
            _ => null,
        };
    }

    private void ThemeBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        _settings.Theme = (AppTheme)ThemeBox.SelectedIndex;
        ThemeResolver.Apply(Application.Current, _settings.Theme);
        SaveSettings();
    }

    private void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LanguageBox.SelectedValue is not string language)
            return;
        _settings.Language = language;
        L.SetLanguage(language);
        SaveSettings();
    }

    /// <summary>A setting that cannot be saved still applies for this session; the toast says so.</summary>
    private void SaveSettings()
    {
        try
        {
            _settingsStore.Save(_settings);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _shell.ShowToast(L.T("设置未能保存"), ex.Message, ToastKind.Warning);
        }
    }

    private void About_Click(object sender, RoutedEventArgs e)
        => new AboutWindow(new AboutViewModel()) { Owner = this }.ShowDialog();
}
