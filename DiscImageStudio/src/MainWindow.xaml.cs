using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DiscImageStudio.BluRay;
using DiscImageStudio.Localization;
using DiscImageStudio.Services;
using DiscImageStudio.ViewModels;
using DiscImageStudio.Views;
using Microsoft.Win32;

namespace DiscImageStudio;

/// <summary>
/// The composition root: creates the shared state and the shell, shows the workspace the shell
/// navigates to, owns the theme and language settings and shows the file dialogs, the project
/// dialog and the confirmations the view models ask for.
/// </summary>
public partial class MainWindow : Window, IShellDialogs
{
    private readonly AppSettings _settings;
    private readonly AppSettingsStore _settingsStore;
    private readonly DiscParametersState _state;
    private readonly ShellViewModel _shell;
    // Each page is created when first shown and kept, so it keeps its state between visits.
    private HomeView? _homeView;
    private DesignView? _designView;
    // Set once the user has answered for the unsaved changes, so the second Close goes through.
    private bool _closeConfirmed;
    private LivePreviewView? _previewView;
    private ExportView? _exportView;

    public MainWindow(AppSettings settings, AppSettingsStore settingsStore)
    {
        _settings = settings;
        _settingsStore = settingsStore;
        _state = new DiscParametersState();
        // The module applies the tone itself, so its loader reads the picture without one.
        var bluRayModule = new BluRayDiscModule((path, token) => BluRayImageLoader.Load(path, null, token));
        _shell = new ShellViewModel(_state, Dispatcher, new RecentProjectStore(), bluRayModule);
        _shell.Dialogs = this;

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
        Closing += MainWindow_Closing;
    }

    /// <summary>
    /// Unsaved changes hold the window open until the user saves, discards or stays; the answer
    /// comes after Closing has returned, so the window is closed again then.
    /// </summary>
    private async void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        if (_closeConfirmed || !_shell.HasUnsavedChanges)
            return;
        e.Cancel = true;
        if (!await _shell.ConfirmLeaveProjectAsync())
            return;
        _closeConfirmed = true;
        Close();
    }

    private void Shell_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ShellViewModel.CurrentWorkspace))
            ShowWorkspace(_shell.CurrentWorkspace);
    }

    /// <summary>
    /// Each page's view is created the first time it is shown; Burn and Calibration have no view
    /// in these sources, so they show an empty area.
    /// </summary>
    private void ShowWorkspace(Workspace workspace)
    {
        WorkspaceHost.Content = workspace switch
        {
            Workspace.Home => _homeView ??= new HomeView(_shell.Home),
            Workspace.Design => _designView ??= new DesignView(_shell.Design),
            Workspace.Preview => _previewView ??= new LivePreviewView(_shell.Preview),
            Workspace.Export => _exportView ??= new ExportView(_shell.Export),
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

    public string[]? PickImages()
    {
        var dialog = new OpenFileDialog
        {
            Title = L.T("导入图片"),
            Filter = L.T("图片") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|" + L.T("所有文件") + "|*.*",
            Multiselect = true,
        };
        return dialog.ShowDialog(this) == true ? dialog.FileNames : null;
    }

    public string? PickFolder(string title, string? initialDirectory)
    {
        var dialog = new OpenFolderDialog { Title = title };
        if (!string.IsNullOrWhiteSpace(initialDirectory) && Directory.Exists(initialDirectory))
            dialog.InitialDirectory = initialDirectory;
        return dialog.ShowDialog(this) == true ? dialog.FolderName : null;
    }

    public ProjectDialogResult? ShowProjectDialog(ProjectDialogViewModel viewModel)
        => ProjectDialogWindow.Show(this, viewModel);

    /// <summary>A confirmation already open (the user closing the window meanwhile) counts as staying.</summary>
    public Task<bool?> ConfirmLeaveAsync(string projectName)
        => Confirm.IsOpen
            ? Task.FromResult<bool?>(null)
            : Confirm.ShowThreeWayAsync(L.T("保存更改？"), L.F($"“{projectName}”有未保存的更改。"), L.T("保存"), L.T("不保存"));

    public string? PickFile(string title, string filter, string? currentPath)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter };
        StartBeside(dialog, currentPath);
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    public string? PickSaveFile(string title, string filter, string? currentPath)
    {
        var dialog = new SaveFileDialog { Title = title, Filter = filter };
        StartBeside(dialog, currentPath);
        return dialog.ShowDialog(this) == true ? dialog.FileName : null;
    }

    /// <summary>Proposes the current file's name and opens in its folder when that exists.</summary>
    private static void StartBeside(FileDialog dialog, string? currentPath)
    {
        if (string.IsNullOrWhiteSpace(currentPath))
            return;
        string path = currentPath.Trim();
        dialog.FileName = Path.GetFileName(path);
        string? directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(directory) && Directory.Exists(directory))
            dialog.InitialDirectory = directory;
    }

    private void About_Click(object sender, RoutedEventArgs e)
        => new AboutWindow(new AboutViewModel()) { Owner = this }.ShowDialog();
}
