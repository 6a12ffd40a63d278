using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DiscImageStudio.Core;
using DiscImageStudio.Localization;

namespace DiscImageStudio.ViewModels;

/// <summary>
/// The main window's view model: the current workspace, the busy flag, the job log, the toasts
/// and the pages' view models. Every member is used from the UI thread.
/// </summary>
public partial class ShellViewModel : ObservableObject
{
    /// <summary>Matches ToastHost's exit animation, so a closed toast fades out before it is removed.</summary>
    private static readonly TimeSpan ToastExitDelay = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan ToastLifetime = TimeSpan.FromSeconds(6);

    private readonly StringBuilder _log = new();

    /// <param name="bluRayModule">The program's Blu-ray engine, which the Export page runs.</param>
    public ShellViewModel(DiscParametersState state, Dispatcher dispatcher, IOpticalDiscModule bluRayModule)
    {
        NavigateCommand = new RelayCommand<Workspace>(NavigateTo);
        ClearLogCommand = new RelayCommand(ClearLog);
        string IsoFilter() => L.T("ISO 镜像") + "|*.iso|" + L.T("所有文件") + "|*.*";
        BrowseBluRayIsoCommand = new RelayCommand(() => BrowseArtifact(L.T("选择蓝光 ISO"), IsoFilter(), state.BdIsoPath, path => state.BdIsoPath = path));
        BrowseDvdIsoCommand = new RelayCommand(() => BrowseArtifact(L.T("选择 DVD ISO"), IsoFilter(), state.DvdIsoPath, path => state.DvdIsoPath = path));
        BrowseCdTrackCommand = new RelayCommand(() => BrowseArtifact(L.T("选择 CD 音轨或 ISO"),
            L.T("CD 音轨或 ISO") + "|*.wav;*.raw;*.iso|" + L.T("所有文件") + "|*.*", state.CdTrackPath, path => state.CdTrackPath = path));
        // Design's members read Export only once bound, and Export follows Design's family.
        Design = new DesignViewModel(this, state, dispatcher);
        Export = new ExportViewModel(this, state, bluRayModule);
        Preview = new LivePreviewViewModel(this, state, Design);
        // The shell lives as long as the app, so the static event never outlives it.
        L.LanguageChanged += (_, _) =>
        {
            Design.Relocalize();
            Preview.Relocalize();
        };
    }

    /// <summary>The file dialogs; the main window sets itself here.</summary>
    public IShellDialogs? Dialogs { get; set; }

    public DesignViewModel Design { get; }

    public ExportViewModel Export { get; }

    public LivePreviewViewModel Preview { get; }

    /// <summary>Choose the generated artifact each family's preview reads.</summary>
    public IRelayCommand BrowseBluRayIsoCommand { get; }

    public IRelayCommand BrowseDvdIsoCommand { get; }

    public IRelayCommand BrowseCdTrackCommand { get; }

    public IRelayCommand EditProjectCommand { get; } = new RelayCommand(() => { }); // placeholder: issue D supplies the real command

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
}
