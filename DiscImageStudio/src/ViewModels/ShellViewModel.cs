using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DiscImageStudio.Core;
using DiscImageStudio.Localization;
using DiscImageStudio.Services;

namespace DiscImageStudio.ViewModels;

/// <summary>
/// The main window's view model: the current workspace, the busy flag, the job log, the toasts,
/// the pages' view models and the open project. Every member is used from the UI thread.
/// </summary>
public partial class ShellViewModel : ObservableObject
{
    /// <summary>Matches ToastHost's exit animation, so a closed toast fades out before it is removed.</summary>
    private static readonly TimeSpan ToastExitDelay = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan ToastLifetime = TimeSpan.FromSeconds(6);

    /// <summary>The state properties that <see cref="ProjectSession"/>'s Capture methods write into the project file.</summary>
    private static readonly HashSet<string> SavedStateProperties =
    [
        nameof(DiscParametersState.DvdInnerRadius), nameof(DiscParametersState.DvdOuterRadius), nameof(DiscParametersState.DvdTotalSectors),
        nameof(DiscParametersState.DvdPitchLinear), nameof(DiscParametersState.DvdPitchQuadratic), nameof(DiscParametersState.DvdPitchCubic),
        nameof(DiscParametersState.BdInnerRadius), nameof(DiscParametersState.BdOuterRadius), nameof(DiscParametersState.BdTotalSectors),
        nameof(DiscParametersState.BdPitchLinear), nameof(DiscParametersState.BdPitchQuadratic), nameof(DiscParametersState.BdPitchCubic),
        nameof(DiscParametersState.CdInnerRadius), nameof(DiscParametersState.CdOuterRadius), nameof(DiscParametersState.CdSectors),
        nameof(DiscParametersState.CdPitchLinear), nameof(DiscParametersState.CdPitchQuadratic), nameof(DiscParametersState.CdPitchCubic),
        nameof(DiscParametersState.DvdOutputPath), nameof(DiscParametersState.BdOutputPath), nameof(DiscParametersState.CdOutputPath),
        nameof(DiscParametersState.DvdDataDirectory), nameof(DiscParametersState.BdDataDirectory), nameof(DiscParametersState.CdDataDirectory),
        nameof(DiscParametersState.DvdVolumeLabel), nameof(DiscParametersState.BdVolumeLabel), nameof(DiscParametersState.CdVolumeLabel),
        nameof(DiscParametersState.DvdFilesAtOuterRing), nameof(DiscParametersState.BdFilesAtOuterRing), nameof(DiscParametersState.CdFilesAtOuterRing),
        nameof(DiscParametersState.CdWriteCue), nameof(DiscParametersState.CdInterleave),
        nameof(DiscParametersState.Tone), nameof(DiscParametersState.BdInvertMapping),
    ];

    private readonly StringBuilder _log = new();
    private readonly DiscParametersState _state;
    private readonly RecentProjectStore _recentStore;

    /// <summary>Where the open project is saved; null while no project is open.</summary>
    private string? _currentProjectPath;

    /// <param name="bluRayModule">The program's Blu-ray engine, which the Export page runs.</param>
    public ShellViewModel(DiscParametersState state, Dispatcher dispatcher, RecentProjectStore recentStore, IOpticalDiscModule bluRayModule)
    {
        _state = state;
        _recentStore = recentStore;
        NavigateCommand = new RelayCommand<Workspace>(NavigateTo);
        ClearLogCommand = new RelayCommand(ClearLog);
        NewProjectCommand = new AsyncRelayCommand(() => CreateProjectAsync(null, null));
        OpenProjectCommand = new AsyncRelayCommand(OpenProjectAsync);
        SaveProjectCommand = new AsyncRelayCommand(SaveProjectAsync, () => IsProjectOpen);
        EditProjectCommand = new RelayCommand(EditProject, () => IsProjectOpen);
        string IsoFilter() => L.T("ISO 镜像") + "|*.iso|" + L.T("所有文件") + "|*.*";
        BrowseBluRayIsoCommand = new RelayCommand(() => BrowseArtifact(L.T("选择蓝光 ISO"), IsoFilter(), state.BdIsoPath, path => state.BdIsoPath = path));
        BrowseDvdIsoCommand = new RelayCommand(() => BrowseArtifact(L.T("选择 DVD ISO"), IsoFilter(), state.DvdIsoPath, path => state.DvdIsoPath = path));
        BrowseCdTrackCommand = new RelayCommand(() => BrowseArtifact(L.T("选择 CD 音轨或 ISO"),
            L.T("CD 音轨或 ISO") + "|*.wav;*.raw;*.iso|" + L.T("所有文件") + "|*.*", state.CdTrackPath, path => state.CdTrackPath = path));
        // Design's members read Export only once bound, and Export follows Design's family.
        Design = new DesignViewModel(this, state, dispatcher);
        Export = new ExportViewModel(this, state, bluRayModule);
        Preview = new LivePreviewViewModel(this, state, Design);
        Design.DesignEdited += () => HasUnsavedChanges = IsProjectOpen;
        state.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is { } name && SavedStateProperties.Contains(name))
                HasUnsavedChanges = IsProjectOpen;
        };
        Home = new HomeViewModel(this, state, recentStore);
        // The shell lives as long as the app, so the static event never outlives it.
        L.LanguageChanged += (_, _) =>
        {
            Design.Relocalize();
            Home.Relocalize();
            Preview.Relocalize();
        };
    }

    /// <summary>The file dialogs; the main window sets itself here.</summary>
    public IShellDialogs? Dialogs { get; set; }

    public HomeViewModel Home { get; }

    public DesignViewModel Design { get; }

    public ExportViewModel Export { get; }

    public LivePreviewViewModel Preview { get; }

    /// <summary>Choose the generated artifact each family's preview reads.</summary>
    public IRelayCommand BrowseBluRayIsoCommand { get; }

    public IRelayCommand BrowseDvdIsoCommand { get; }

    public IRelayCommand BrowseCdTrackCommand { get; }

    [ObservableProperty]
    private Workspace _currentWorkspace = Workspace.Home;

    /// <summary>
    /// Raised after IsBusy changes, for view models whose commands depend on it.
    /// </summary>
    public event Action? BusyChanged;

    [ObservableProperty]
    private bool _isBusy;

    partial void OnIsBusyChanged(bool value) => BusyChanged?.Invoke();

    [ObservableProperty]
    private bool _isJobRunning;

    [ObservableProperty]
    private bool _jobHasResult;

    [ObservableProperty]
    private bool _isJobDockExpanded;

    public IRelayCommand<Workspace> NavigateCommand { get; }

    public IRelayCommand ClearLogCommand { get; }

    public void NavigateTo(Workspace workspace) => CurrentWorkspace = workspace;

    private void BrowseArtifact(string title, string filter, string current, Action<string> choose)
    {
        string? picked = Dialogs?.PickFile(title, filter, current);
        if (picked is not null)
            choose(picked);
    }

    /// <summary>The whole log; JobDock reads it when it loads or expands.</summary>
    public string LogText => _log.ToString();

    /// <summary>Raised with each appended piece of text.</summary>
    public event Action<string>? LogAppended;

    public event Action? LogCleared;

    /// <summary>The text is appended as given; callers end their lines themselves.</summary>
    public void AppendLog(string text)
    {
        _log.Append(text);
        LogAppended?.Invoke(text);
    }

    private void ClearLog()
    {
        _log.Clear();
        LogCleared?.Invoke();
    }

    /// <summary>The toasts ToastHost shows, oldest first.</summary>
    public ObservableCollection<ToastItem> Toasts { get; } = new();

    /// <summary>
    /// Shows a toast that closes itself after a few seconds unless the user closes it first. A
    /// closed toast stays in the list until ToastHost's exit animation has played.
    /// </summary>
    public void ShowToast(string title, string message, ToastKind kind)
    {
        var toast = new ToastItem(title, message, kind);
        toast.Closed += async (_, _) =>
        {
            await Task.Delay(ToastExitDelay);
            Toasts.Remove(toast);
        };
        Toasts.Add(toast);
        _ = CloseLaterAsync(toast);
    }

    private static async Task CloseLaterAsync(ToastItem toast)
    {
        await Task.Delay(ToastLifetime);
        toast.Close();
    }

    // ---------------- The open project ----------------

    /// <summary>The open project as last opened, created or saved; null while none is open.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsProjectOpen))]
    private ProjectDocument? _currentProject;

    partial void OnCurrentProjectChanged(ProjectDocument? value)
    {
        SaveProjectCommand.NotifyCanExecuteChanged();
        EditProjectCommand.NotifyCanExecuteChanged();
    }

    public bool IsProjectOpen => CurrentProject is not null;

    /// <summary>Set by design edits and the project settings; cleared when the project is saved or opened.</summary>
    public bool HasUnsavedChanges { get; private set; }

    /// <summary>Asks for the project dialog and creates a blank project from its result.</summary>
    public IAsyncRelayCommand NewProjectCommand { get; }

    public IAsyncRelayCommand OpenProjectCommand { get; }

    public IAsyncRelayCommand SaveProjectCommand { get; }

    /// <summary>The project settings: geometry, name and folder of the open project.</summary>
    public IRelayCommand EditProjectCommand { get; }

    /// <summary>Opens the project dialog on a Home template tile.</summary>
    public Task RequestNewProjectFromTemplateAsync(OpticalDiscFamily family, string? presetId)
        => CreateProjectAsync(family, presetId);

    /// <summary>Opens a project file, after asking about unsaved changes of the open one.</summary>
    public async Task OpenProjectFromAsync(string projectPath)
    {
        if (await ConfirmLeaveProjectAsync())
            await LoadProjectAsync(projectPath);
    }

    /// <summary>
    /// True when the open project may be left: it has no unsaved changes, or the user saved
    /// (successfully) or discarded them. False when the user stays.
    /// </summary>
    public async Task<bool> ConfirmLeaveProjectAsync()
    {
        if (!HasUnsavedChanges || CurrentProject is null || Dialogs is null)
            return true;
        return await Dialogs.ConfirmLeaveAsync(CurrentProject.Name) switch
        {
            true => await SaveCurrentProjectAsync(),
            false => true,
            null => false,
        };
    }

    /// <summary>
    /// The dialog's result becomes a project with no layers, saved at once beside the chosen name,
    /// and opens on Design. An existing file of that name is not overwritten.
    /// </summary>
    private async Task CreateProjectAsync(OpticalDiscFamily? family, string? presetId)
    {
        if (Dialogs is null || !await ConfirmLeaveProjectAsync())
            return;
        ProjectDialogResult? result = Dialogs.ShowProjectDialog(
            new ProjectDialogViewModel(_state, new ProjectDialogRequest(false, family, presetId)));
        if (result is null)
            return;
        if (File.Exists(result.SavePath))
        {
            ShowToast(L.T("无法创建工程"), L.F($"工程文件已存在：\n{result.SavePath}"), ToastKind.Warning);
            return;
        }

        // A CD without data files writes an audio track; DVD and Blu-ray write an ISO. The output
        // goes beside the project until the user picks another one.
        OpticalDiscFamily created = result.Family;
        string outputPath = Path.ChangeExtension(result.SavePath, created == OpticalDiscFamily.Cd ? ".wav" : ".iso");
        string volumeLabel = created switch
        {
            OpticalDiscFamily.Dvd => "DVD_IMAGE",
            OpticalDiscFamily.BluRay => "BD_IMAGE",
            _ => "CD_IMAGE",
        };
        DateTimeOffset now = DateTimeOffset.UtcNow;
        var document = new ProjectDocument(
            ProjectJsonStore.CurrentSchemaVersion,
            result.Name,
            created switch
            {
                OpticalDiscFamily.Dvd => ProjectDocument.DvdFamily,
                OpticalDiscFamily.BluRay => ProjectDocument.BluRayFamily,
                _ => ProjectDocument.CdFamily,
            },
            new ProjectGeometry(result.InnerRadiusMm, result.OuterRadiusMm, result.Sectors,
                result.PitchLinear, result.PitchQuadratic, result.PitchCubic),
            [],
            new ProjectOutputs(outputPath, false, null, volumeLabel, false),
            null,
            null,
            now,
            now,
            ToneProfile.Photo,
            created == OpticalDiscFamily.BluRay ? new ProjectBluRaySettings(result.BluRayInvertMapping) : null);
        try
        {
            ProjectJsonStore.Save(result.SavePath, document);
        }
        catch (Exception ex) when (IsProjectError(ex))
        {
            ReportProjectError(L.T("无法创建工程"), ex);
            return;
        }

        ProjectSession.ApplyToState(document, _state);
        Design.SetDiscFamily(document.Family);
        Design.ClearLayers();
        SetOpenProject(document, result.SavePath);
        NavigateTo(Workspace.Design);
    }

    private async Task OpenProjectAsync()
    {
        string? path = Dialogs?.PickFile(L.T("打开工程"), L.T(ProjectJsonStore.FileFilter), null);
        if (path is not null)
            await OpenProjectFromAsync(path);
    }

    /// <summary>A project that cannot be read leaves the open one as it was.</summary>
    private async Task LoadProjectAsync(string path)
    {
        IsBusy = true;
        try
        {
            ProjectDocument document = await Task.Run(() => ProjectJsonStore.Load(path));
            var images = await Design.PreloadLayerImagesAsync(document.Layers);
            ProjectSession.ApplyToState(document, _state);
            // The family sets the content radii the layers are sized to.
            Design.SetDiscFamily(document.Family);
            Design.LoadLayers(document.Layers, images);
            SetOpenProject(document, path);
            NavigateTo(Workspace.Design);
        }
        catch (Exception ex) when (IsProjectError(ex))
        {
            ReportProjectError(L.T("无法打开工程"), ex);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private async Task SaveProjectAsync()
    {
        if (await SaveCurrentProjectAsync())
            ShowToast(L.T("工程已保存"), _currentProjectPath!, ToastKind.Success);
    }

    /// <summary>Writes the state, the layers and a thumbnail into the project file; false when it fails.</summary>
    private async Task<bool> SaveCurrentProjectAsync()
    {
        if (CurrentProject is not { } current || _currentProjectPath is not { } path)
            return false;
        IsBusy = true;
        try
        {
            var document = current with
            {
                Geometry = ProjectSession.CaptureGeometry(current.Family, _state),
                Outputs = ProjectSession.CaptureOutputs(current, _state),
                Tone = ProjectSession.CaptureTone(current, _state),
                BluRay = ProjectSession.CaptureBluRay(current, _state),
                Layers = Design.CaptureLayers(),
                ThumbnailPngBase64 = await Design.RenderThumbnailAsync(),
                ModifiedUtc = DateTimeOffset.UtcNow,
            };
            ProjectJsonStore.Save(path, document);
            SetOpenProject(document, path);
            return true;
        }
        catch (Exception ex) when (IsProjectError(ex))
        {
            ReportProjectError(L.T("无法保存工程"), ex);
            return false;
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// The dialog starts from the geometry being edited; its result replaces that geometry, the
    /// project's name and the file the next save writes.
    /// </summary>
    private void EditProject()
    {
        if (Dialogs is null || CurrentProject is not { } current || _currentProjectPath is null)
            return;
        OpticalDiscFamily family = current.Family;
        var dialog = new ProjectDialogViewModel(_state, new ProjectDialogRequest(
            true, family, null, current.Name, Path.GetDirectoryName(_currentProjectPath)));
        (dialog.InnerRadiusText, dialog.OuterRadiusText, dialog.SectorsText,
            dialog.PitchLinearText, dialog.PitchQuadraticText, dialog.PitchCubicText) = family switch
        {
            OpticalDiscFamily.Dvd => (_state.DvdInnerRadius, _state.DvdOuterRadius, _state.DvdTotalSectors,
                _state.DvdPitchLinear, _state.DvdPitchQuadratic, _state.DvdPitchCubic),
            OpticalDiscFamily.BluRay => (_state.BdInnerRadius, _state.BdOuterRadius, _state.BdTotalSectors,
                _state.BdPitchLinear, _state.BdPitchQuadratic, _state.BdPitchCubic),
            _ => (_state.CdInnerRadius, _state.CdOuterRadius, _state.CdSectors,
                _state.CdPitchLinear, _state.CdPitchQuadratic, _state.CdPitchCubic),
        };
        if (Dialogs.ShowProjectDialog(dialog) is not { } result)
            return;
        // A new name or folder moves the project; like a new project, it never takes over another file.
        if (!string.Equals(Path.GetFullPath(result.SavePath), Path.GetFullPath(_currentProjectPath), StringComparison.OrdinalIgnoreCase)
            && File.Exists(result.SavePath))
        {
            ShowToast(L.T("无法修改工程"), L.F($"工程文件已存在：\n{result.SavePath}"), ToastKind.Warning);
            return;
        }

        string inner = ProjectSession.Format(result.InnerRadiusMm);
        string outer = ProjectSession.Format(result.OuterRadiusMm);
        string sectors = result.Sectors.ToString(System.Globalization.CultureInfo.InvariantCulture);
        string linear = ProjectSession.Format(result.PitchLinear);
        string quadratic = ProjectSession.Format(result.PitchQuadratic);
        string cubic = ProjectSession.Format(result.PitchCubic);
        switch (family)
        {
            case OpticalDiscFamily.Dvd:
                (_state.DvdInnerRadius, _state.DvdOuterRadius, _state.DvdTotalSectors) = (inner, outer, sectors);
                (_state.DvdPitchLinear, _state.DvdPitchQuadratic, _state.DvdPitchCubic) = (linear, quadratic, cubic);
                break;
            case OpticalDiscFamily.BluRay:
                (_state.BdInnerRadius, _state.BdOuterRadius, _state.BdTotalSectors) = (inner, outer, sectors);
                (_state.BdPitchLinear, _state.BdPitchQuadratic, _state.BdPitchCubic) = (linear, quadratic, cubic);
                _state.BdInvertMapping = result.BluRayInvertMapping;
                break;
            default:
                (_state.CdInnerRadius, _state.CdOuterRadius, _state.CdSectors) = (inner, outer, sectors);
                (_state.CdPitchLinear, _state.CdPitchQuadratic, _state.CdPitchCubic) = (linear, quadratic, cubic);
                break;
        }

        _currentProjectPath = result.SavePath;
        CurrentProject = current with { Name = result.Name };
        Design.RefreshGeometry();
        HasUnsavedChanges = true;
    }

    /// <summary>Makes the document the open, unchanged project and puts it on top of the recent list.</summary>
    private void SetOpenProject(ProjectDocument document, string path)
    {
        _currentProjectPath = path;
        CurrentProject = document;
        HasUnsavedChanges = false;
        _recentStore.Add(new RecentProjectEntry(path, document.Name, document.Family, document.ThumbnailPngBase64));
        Home.RefreshRecentProjects();
    }

    /// <summary>What reading, checking or writing a project can throw.</summary>
    private static bool IsProjectError(Exception ex)
        => ex is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException
            or FormatException or OverflowException or NotSupportedException;

    private void ReportProjectError(string title, Exception ex)
    {
        AppendLog(JobDiagnostics.FormatLog(title, ex));
        ShowToast(title, L.Error(ex), ToastKind.Error);
    }
}
