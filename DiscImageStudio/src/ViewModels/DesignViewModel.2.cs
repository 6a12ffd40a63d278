/*
 * Keeps the ordered stack of image layers for a disc-label design, with a selection and commands
 * to import, remove, reorder and toggle layers, and turns edits into rendered PNG composites. A
 * collection change or a listed layer property change raises DesignEdited and CanvasChanged and
 * calls ScheduleComposite, which bumps a revision counter and restarts a 450 ms timer. When the
 * timer fires, a 2048 px preview is rendered through StaWorker and announced through
 * CompositeRendered only if no newer edit arrived meanwhile. EnsureExportCompositeAsync renders an
 * 8192 px file and reuses it while the revision is unchanged. LoadLayers and ClearLayers set
 * _suppressLayerEvents so that bulk changes raise no per-layer edit handling, and SetDiscFamily
 * followed by RefreshGeometry derives the content radii from the shared DiscParametersState.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DiscImageStudio.Core;
using DiscImageStudio.Localization;
using DiscImageStudio.Services;

namespace DiscImageStudio.ViewModels;

public partial class DesignViewModel : ObservableObject
{
    /// <summary>
    /// Index 0 is the frontmost layer: imports insert at 0, and CaptureLayers and LoadLayers each
    /// reverse the order when converting to or from ProjectLayer records.
    /// </summary>
    public ObservableCollection<DesignLayerViewModel> Layers { get; } = [];

    public ToneViewModel Tone { get; }
    public DiscParametersState State => _state;

    /// <summary>
    /// Forwards the shell's export command so the design view can bind to it directly.
    /// </summary>
    public RelayCommand BrowseDataCommand => _shell.Export.BrowseDataCommand;
    public bool HasLayers => Layers.Count > 0;

    /// <summary>Monotonic; bumped on every edit — late async results check this.</summary>
    public long CompositeRevision => _compositeRevision;

    public IRelayCommand<Workspace> NavigateCommand => _shell.NavigateCommand;

    /// <summary>
    /// The attribute re-raises the dependent selection properties, and OnSelectedLayerChanged below
    /// also refreshes the commands' CanExecute.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(CanMoveSelectedUp),
        nameof(CanMoveSelectedDown), nameof(HasSelectionVisibility))]
    private DesignLayerViewModel? _selectedLayer;

    public bool HasSelection => SelectedLayer is not null;

    public Visibility HasSelectionVisibility => HasSelection ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// IndexOf scans the list, so the check costs O(n) on each query; a selected layer that is not
    /// in Layers gives -1 and disables moving up.
    /// </summary>
    private bool CanMoveSelectedUp => SelectedLayer is not null && Layers.IndexOf(SelectedLayer) > 0;

    /// <summary>
    /// MoveSelectedDown repeats this check itself and also requires a non-negative index before
    /// moving.
    /// </summary>
    private bool CanMoveSelectedDown => SelectedLayer is not null && Layers.IndexOf(SelectedLayer) < Layers.Count - 1;

    public RelayCommand ImportImagesCommand { get; }

    public RelayCommand RemoveSelectedCommand { get; }

    public RelayCommand MoveSelectedUpCommand { get; }

    public RelayCommand MoveSelectedDownCommand { get; }

    public RelayCommand<DesignLayerViewModel?> ToggleVisibilityCommand { get; }

    private readonly ShellViewModel _shell;
    private readonly DiscParametersState _state;
    /// <summary>
    /// Debounce timer; its Tick handler stops it before rendering, so each burst of edits leads to
    /// one preview render.
    /// </summary>
    private readonly DispatcherTimer _compositeTimer;

    /// <summary>
    /// Disc family the design targets; decides the content radii, the canvas radius
    /// and the composite file names.
    /// </summary>
    public OpticalDiscFamily Family { get; private set; }

    public bool IsCd => Family == OpticalDiscFamily.Cd;
    public bool IsDvd => Family == OpticalDiscFamily.Dvd;
    public bool IsBluRay => Family == OpticalDiscFamily.BluRay;

    public string FamilyLabel => Family switch
    {
        OpticalDiscFamily.BluRay => "BD",
        OpticalDiscFamily.Dvd => "DVD",
        _ => "CD"
    };

    /// <summary>Outer radius of the canvas: a fixed 57.5mm for CD, the content outer radius otherwise.</summary>
    public double CanvasOuterRadiusMm => IsCd ? 57.5 : ContentOuterRadiusMm;

    /// <summary>Disc radius in millimetres.</summary>
    public const double DiscRadiusMm = 60.0;

    public const double HubRadiusMm = 15.0;

    /// <summary>
    /// Pixel size of the live preview composite.
    /// </summary>
    private const int PreviewCompositeSize = 2048;

    /// <summary>
    /// How long edits must pause before the preview composite is rendered again.
    /// </summary>
    private static readonly TimeSpan CompositeDebounce = TimeSpan.FromMilliseconds(450);

    /// <summary>
    /// Counter that each edit, each load and ClearLayers increments, starting from 0; render
    /// results compare against it to detect staleness.
    /// </summary>
    private long _compositeRevision;
    /// <summary>
    /// -1 means nothing is rendered; since the counter never goes below 0, -1 never matches a
    /// revision.
    /// </summary>
    private long _previewRenderedRevision = -1L;
    /// <summary>
    /// Revision used to render _lastExportPath; EnsureExportCompositeAsync reuses that file only
    /// while this equals _compositeRevision.
    /// </summary>
    private long _exportRenderedRevision = -1L;
    private string? _lastExportPath;

    /// <summary>When true, layer-collection/property notifications must not recomposite or dirty the project (bulk load/clear).</summary>
    private bool _suppressLayerEvents;

    /// <summary>
    /// Starting values match the CD fallbacks used in RefreshGeometry.
    /// </summary>
    public double ContentInnerRadiusMm { get; private set; } = 24.5;
    public double ContentOuterRadiusMm { get; private set; } = 56.8;

    /// <summary>
    /// Carries the path of the new preview PNG, or null when there is nothing to show (no visible
    /// layers, or after ClearLayers).
    /// </summary>
    public event Action<string>? CompositeRendered;

    /// <summary>Raised for a user edit that changes what will be burned.</summary>
    public event Action? DesignEdited;

    /// <summary>
    /// Raised on any change to geometry, the selection or a layer property, even one drag tick.
    /// </summary>
    public event Action? CanvasChanged;

    public DesignViewModel(ShellViewModel shell, DiscParametersState state, Dispatcher dispatcher)
    {
        _shell = shell;
        _state = state;
        _compositeTimer = new DispatcherTimer { Interval = CompositeDebounce };
        _compositeTimer.Tick += (_, _) =>
        {
            _compositeTimer.Stop();
            // The task is discarded; RenderPreviewCompositeAsync catches render exceptions and
            // reports them through the shell.
            _ = RenderPreviewCompositeAsync();
        };

        // Every command except toggling visibility is disabled while the shell is busy.
        ImportImagesCommand = new RelayCommand(ImportImages, () => !_shell.IsBusy);
        RemoveSelectedCommand = new RelayCommand(RemoveSelected, () => SelectedLayer is not null && !_shell.IsBusy);
        MoveSelectedUpCommand = new RelayCommand(MoveSelectedUp, () => CanMoveSelectedUp && !_shell.IsBusy);
        MoveSelectedDownCommand = new RelayCommand(MoveSelectedDown, () => CanMoveSelectedDown && !_shell.IsBusy);
        ToggleVisibilityCommand = new RelayCommand<DesignLayerViewModel?>(layer =>
        {
            if (layer is not null)
            {
                layer.IsVisible = !layer.IsVisible;
            }
        });
        // The subscription is made before Tone is built, so collection changes are tracked from
        // construction on.
        Layers.CollectionChanged += Layers_CollectionChanged;
        Tone = new ToneViewModel(shell, state, this);
    }

    partial void OnSelectedLayerChanged(DesignLayerViewModel? value)
    {
        NotifySelectionCommands();
        CanvasChanged?.Invoke();
    }

    /// <summary>
    /// HasLayers is raised even while events are suppressed; edits, canvas updates and compositing
    /// are skipped during bulk load or clear.
    /// </summary>
    private void Layers_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(HasLayers));
        if (!_suppressLayerEvents)
        {
            DesignEdited?.Invoke();
            CanvasChanged?.Invoke();
            NotifySelectionCommands();
            ScheduleComposite();
        }
    }

    /// <summary>
    /// The handler stays attached for the layer's lifetime. Any named property raises
    /// CanvasChanged, but only the properties listed below count as edits that dirty the project
    /// and re-render.
    /// </summary>
    private void SubscribeLayer(DesignLayerViewModel layer)
    {
        layer.PropertyChanged += (_, args) =>
        {
            // A null name (a whole-object refresh) is ignored completely, so it raises no
            // CanvasChanged either.
            if (args.PropertyName is null)
            {
                return;
            }

            // Raised even during suppression; LoadLayers sets the layer's properties before
            // subscribing, so those initial values raise nothing here.
            CanvasChanged?.Invoke();
            switch (args.PropertyName)
            {
                case nameof(DesignLayerViewModel.TranslateXMm):
                case nameof(DesignLayerViewModel.TranslateYMm):
                case nameof(DesignLayerViewModel.RotationDeg):
                case nameof(DesignLayerViewModel.Scale):
                case nameof(DesignLayerViewModel.IsVisible):
                case nameof(DesignLayerViewModel.ImagePath):
                case nameof(DesignLayerViewModel.Name):
                    // ScalePercent notifications reach only CanvasChanged; the paired Scale
                    // notification is what schedules the render.
                    if (!_suppressLayerEvents)
                    {
                        DesignEdited?.Invoke();
                        ScheduleComposite();
                        NotifySelectionCommands();
                    }
                    break;
            }
        };
    }

    private void NotifySelectionCommands()
    {
        RemoveSelectedCommand.NotifyCanExecuteChanged();
        MoveSelectedUpCommand.NotifyCanExecuteChanged();
        MoveSelectedDownCommand.NotifyCanExecuteChanged();
    }

    private void ImportImages()
    {
        // A missing dialog service or an empty pick simply does nothing.
        string[]? paths = _shell.Dialogs?.PickImages();
        if (paths is null || paths.Length == 0)
        {
            return;
        }

        DesignLayerViewModel? firstImported = null;
        var unreadable = new List<string>();
        foreach (string path in paths)
        {
            var layer = new DesignLayerViewModel
            {
                ImagePath = path,
                Name = Path.GetFileName(path)
            };
            // A layer whose file fails to decode is neither subscribed nor added; its path is
            // collected for one summary toast.
            if (!layer.LoadImage(ContentOuterRadiusMm))
            {
                unreadable.Add(path);
                continue;
            }

            SubscribeLayer(layer);
            // Each import goes on top, so picking A, B, C gives the order C, B, A, and
            // firstImported (A) ends up at index 2 and is selected.
            Layers.Insert(0, layer);
            firstImported ??= layer;
        }

        if (firstImported is not null)
        {
            SelectedLayer = firstImported;
        }

        if (unreadable.Count > 0)
        {
            _shell.ShowToast(L.T("图片无法导入"), string.Join("\n", unreadable), ToastKind.Warning);
        }
    }

    private void RemoveSelected()
    {
        DesignLayerViewModel? layer = SelectedLayer;
        if (layer is null)
        {
            return;
        }

        int index = Layers.IndexOf(layer);
        Layers.Remove(layer);
        // Selects the layer that moved into the freed index, or the new last one: removing index 2
        // of 3 selects index 1; removing the only layer clears the selection.
        SelectedLayer = Layers.Count == 0 ? null : Layers[Math.Min(index, Layers.Count - 1)];
    }

    private void MoveSelectedUp()
    {
        DesignLayerViewModel? layer = SelectedLayer;
        if (layer is null)
        {
            return;
        }

        int index = Layers.IndexOf(layer);
        if (index > 0)
        {
            // Move raises CollectionChanged, which schedules a render and refreshes the commands;
            // SelectedLayer stays the same object.
            Layers.Move(index, index - 1);
        }
    }

    private void MoveSelectedDown()
    {
        DesignLayerViewModel? layer = SelectedLayer;
        if (layer is null)
        {
            return;
        }

        int index = Layers.IndexOf(layer);
        if (index >= 0 && index < Layers.Count - 1)
        {
            Layers.Move(index, index + 1);
        }
    }

    /// <summary>
    /// Re-reads the content radii for the current disc family. A value this parse
    /// rejects falls back to the family's default radius.
    /// </summary>
    public void RefreshGeometry()
    {
        (string innerRaw, string outerRaw, double innerFallback, double outerFallback) = Family switch
        {
            OpticalDiscFamily.Dvd => (_state.DvdInnerRadius, _state.DvdOuterRadius, 24.0, 58.0),
            OpticalDiscFamily.BluRay => (_state.BdInnerRadius, _state.BdOuterRadius, 24.0, 58.0),
            _ => (_state.CdInnerRadius, _state.CdOuterRadius, 24.5, 56.8)
        };

        // Each radius is parsed separately and falls back to the family default when its text is
        // rejected.
        ContentInnerRadiusMm = ParseMm(innerRaw, innerFallback);
        ContentOuterRadiusMm = ParseMm(outerRaw, outerFallback);
        // An outer radius at or below the inner one is replaced by the default: for CD with inner
        // "24.5" and outer "20", the outer becomes 56.8 and the inner stays 24.5.
        if (ContentOuterRadiusMm <= ContentInnerRadiusMm)
        {
            ContentOuterRadiusMm = outerFallback;
        }

        // Layers keep the base size LoadImage gave them; only layers loaded after this use the new
        // outer radius.
        CanvasChanged?.Invoke();
    }

    /// <summary>Selects the disc family, which decides the radius set and the canvas radius.</summary>
    public void SetDiscFamily(OpticalDiscFamily family)
    {
        // Each derived property is raised by hand because Family is a plain property, not a
        // generated observable one.
        Family = family;
        OnPropertyChanged(nameof(Family));
        OnPropertyChanged(nameof(IsCd));
        OnPropertyChanged(nameof(IsDvd));
        OnPropertyChanged(nameof(IsBluRay));
        OnPropertyChanged(nameof(FamilyLabel));
        OnPropertyChanged(nameof(CanvasOuterRadiusMm));
        RefreshGeometry();
    }

    /// <summary>
    /// Tries invariant culture first and then the current culture, accepting only finite values
    /// above zero. "56.8" parses invariantly; "56,8" fails there (NumberStyles.Float allows no
    /// group separator) and can succeed under a comma-decimal culture; "-3" or "abc" returns the
    /// fallback.
    /// </summary>
    private static double ParseMm(string raw, double fallback)
    {
        if ((!double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double invariant)
                || !double.IsFinite(invariant)
                || invariant <= 0)
            && (!double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out double current)
                || !double.IsFinite(current)
                || current <= 0))
        {
            return fallback;
        }
        // Repeats the invariant attempt to choose the value. double.Parse runs only when that
        // attempt failed and the current-culture check above already succeeded, so it does not
        // throw.
        return double.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value)
            && double.IsFinite(value)
            && value > 0
                ? value
            : double.Parse(raw.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Loads project layers, preserving the model's front-to-back z-index. The
    /// Design collection renders its first item frontmost, so the model order
    /// needs one reversal at each side of this round trip.
    /// </summary>
    public void LoadLayers(IReadOnlyList<ProjectLayer> layers)
    {
        // The try/finally clears the flag even if decoding or the toast throws, so later edits are
        // not silenced.
        _suppressLayerEvents = true;
        try
        {
            SelectedLayer = null;
            Layers.Clear();
            var unreadable = new List<string>();
            // Reversing here, and again in CaptureLayers, makes a save and reload keep the stack
            // order: Layers [A front, B] are captured as [B, A] and load back as [A, B].
            foreach (ProjectLayer record in layers.AsEnumerable().Reverse())
            {
                // Properties are assigned before SubscribeLayer, so these initial values raise no
                // edit handling.
                var layer = new DesignLayerViewModel
                {
                    Name = record.Name,
                    ImagePath = record.ImagePath,
                    IsVisible = record.Visible,
                    TranslateXMm = record.TranslateXMm,
                    TranslateYMm = record.TranslateYMm,
                    RotationDeg = record.RotationDeg,
                    Scale = record.Scale,
                };
                // Records whose image cannot be decoded are dropped from the stack and listed in
                // one warning toast.
                if (!layer.LoadImage(ContentOuterRadiusMm))
                {
                    unreadable.Add(record.ImagePath);
                    continue;
                }

                SubscribeLayer(layer);
                Layers.Add(layer);
            }

            if (unreadable.Count > 0)
            {
                _shell.ShowToast(L.T("部分图层图片无法读取"), string.Join("\n", unreadable), ToastKind.Warning);
            }
        }
        finally
        {
            _suppressLayerEvents = false;
        }

        // Runs after suppression ends, so choosing the front layer refreshes the canvas, and a
        // single ScheduleComposite covers the whole load.
        SelectedLayer ??= Layers.FirstOrDefault();
        OnPropertyChanged(nameof(HasLayers));
        CanvasChanged?.Invoke();
        ScheduleComposite();
    }

    public void ClearLayers()
    {
        _suppressLayerEvents = true;
        try
        {
            SelectedLayer = null;
            Layers.Clear();
        }
        finally
        {
            _suppressLayerEvents = false;
        }

        // Bumping the revision makes any in-flight preview drop its result, and resetting both
        // markers forces the next export to render again.
        _compositeRevision++;
        _previewRenderedRevision = -1L;
        _exportRenderedRevision = -1L;
        OnPropertyChanged(nameof(HasLayers));
        CanvasChanged?.Invoke();
        // Null tells listeners that no composite exists any more.
        CompositeRendered?.Invoke(null!);
    }

    /// <summary>Captures the layer stack in z-order (Design's first item frontmost).</summary>
    public IReadOnlyList<ProjectLayer> CaptureLayers()
    {
        // Reversed so the record list runs opposite to Layers, where index 0 is frontmost.
        return Layers.AsEnumerable().Reverse()
            .Select(layer => new ProjectLayer(
                layer.Id,
                layer.Name,
                layer.ImagePath,
                layer.IsVisible,
                layer.TranslateXMm,
                layer.TranslateYMm,
                layer.RotationDeg,
                layer.Scale))
            .ToList();
    }

    /// <summary>
    /// (Re)starts the debounce window — every edit calls this, so a burst keeps
    /// resetting the timer instead of stacking queued render passes.
    /// </summary>
    public void ScheduleComposite()
    {
        _compositeRevision++;
        _compositeTimer.Stop();
        _compositeTimer.Start();
    }

    /// <summary>
    /// Hidden layers and layers without a decoded image are left out; the rest keep their Layers
    /// order, front first.
    /// </summary>
    private List<DesignLayerRenderItem> BuildRenderItems()
    {
        var items = new List<DesignLayerRenderItem>();
        foreach (DesignLayerViewModel layer in Layers)
        {
            if (layer.IsVisible && layer.HasImage)
            {
                items.Add(new DesignLayerRenderItem(
                    layer.Image!,
                    layer.BaseWidthMm,
                    layer.BaseHeightMm,
                    layer.TranslateXMm,
                    layer.TranslateYMm,
                    layer.RotationDeg,
                    layer.Scale));
            }
        }

        return items;
    }

    private async Task RenderPreviewCompositeAsync()
    {
        // The revision is read together with the items, before any await, so the check after
        // rendering can tell whether an edit came in meanwhile.
        long revision = _compositeRevision;
        List<DesignLayerRenderItem> items = BuildRenderItems();
        string? outputPath = null;

        // With no visible layers nothing is rendered and outputPath stays null, which is still
        // announced below so listeners can clear the preview.
        if (items.Count > 0)
        {
            Directory.CreateDirectory(TempFiles.LivePreviewDirectory);
            string compositePath = TempFiles.LivePreviewDirectory;
            // One file per family is overwritten on each render, kept apart from the export file
            // names.
            outputPath = Path.Combine(compositePath, Family switch
            {
                OpticalDiscFamily.BluRay => "design-composite-bd.png",
                OpticalDiscFamily.Dvd => "design-composite-dvd.png",
                _ => "design-composite-cd.png"
            });
            try
            {
                await StaWorker.RunAsync(() =>
                {
                    DesignComposer.Render(items, CanvasOuterRadiusMm, PreviewCompositeSize, outputPath);
                    return 0;
                });
            }
            catch (Exception exception)
            {
                // On failure the error is logged and shown, and no CompositeRendered event is
                // raised.
                _shell.AppendLog(L.F($"[{DateTime.Now:HH:mm:ss}] 设计合成失败：{exception.Message}\n"));
                _shell.ShowToast(L.T("设计合成失败"), exception.Message, ToastKind.Error);
                return;
            }
        }

        // Stale result check: if revision 5 was captured and an edit moved the counter to 6 during
        // the render, this output is dropped and the timer started for 6 renders again.
        if (revision != _compositeRevision)
        {
            return;
        }

        _previewRenderedRevision = revision;
        CompositeRendered?.Invoke(outputPath!);
    }

    /// <summary>
    /// Returns the 8192px composite for a real burn, rendering one if the layout
    /// changed since the last export — the expensive render stays off the
    /// per-edit path (see <see cref="RenderPreviewCompositeAsync"/>).
    /// </summary>
    public async Task<string> EnsureExportCompositeAsync()
    {
        // Export without layers is an error for the caller to show; when layers exist but all are
        // hidden, the render still runs with an empty item list.
        if (!HasLayers)
        {
            throw new ArgumentException(L.T("请先在设计页导入图片。"));
        }

        // Cache hit needs an unchanged revision, a known path and the file still on disk.
        if (_exportRenderedRevision == _compositeRevision && _lastExportPath is not null && File.Exists(_lastExportPath))
        {
            return _lastExportPath;
        }

        long revision = _compositeRevision;
        List<DesignLayerRenderItem> items = BuildRenderItems();
        Directory.CreateDirectory(TempFiles.LivePreviewDirectory);
        string compositePath = TempFiles.LivePreviewDirectory;
        string outputPath = Path.Combine(compositePath, Family switch
        {
            OpticalDiscFamily.BluRay => "design-composite-bd-export.png",
            OpticalDiscFamily.Dvd => "design-composite-dvd-export.png",
            _ => "design-composite-cd-export.png"
        });
        await StaWorker.RunAsync(() =>
        {
            // Export resolution is 8192 pixels, against 2048 for the preview, so this render stays
            // off the per-edit path.
            DesignComposer.Render(items, CanvasOuterRadiusMm, 8192, outputPath);
            return 0;
        });

        // The revision was read with the items, so an edit during the render leaves this output
        // stale and the next call renders again.
        _exportRenderedRevision = revision;
        _lastExportPath = outputPath;
        return outputPath;
    }

    /// <summary>
    /// Renders a 256px composite and returns it as Base64-encoded PNG, or null when
    /// there are no layers or the file cannot be read back.
    /// </summary>
    public async Task<string?> RenderThumbnailAsync()
    {
        if (!HasLayers)
        {
            return null;
        }

        // The thumbnail ignores the revision counters and overwrites one shared file on each call.
        List<DesignLayerRenderItem> items = BuildRenderItems();
        string tempDir = TempFiles.LivePreviewDirectory;
        Directory.CreateDirectory(tempDir);
        string outputPath = Path.Combine(tempDir, "design-thumbnail.png");
        await StaWorker.RunAsync(() =>
        {
            DesignComposer.Render(items, CanvasOuterRadiusMm, 256, outputPath);
            return 0;
        });

        // Only I/O and access errors during read-back turn into null; render exceptions from
        // StaWorker reach the caller.
        try
        {
            return Convert.ToBase64String(await File.ReadAllBytesAsync(outputPath));
        }
        catch (Exception readException) when (readException is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }
}
