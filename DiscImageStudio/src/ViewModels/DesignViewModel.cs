/*
 * Holds an ordered stack of image layers, with index 0 as the top layer, together with the disc
 * family and content radii read from the shared parameter state, and renders the visible layers
 * into composite PNGs. Any change to the collection, or to a tracked layer property, raises
 * DesignEdited and CanvasChanged and calls ScheduleComposite. ScheduleComposite bumps a revision
 * counter and restarts a debounce timer, and the timer's tick renders a preview that is published
 * through CompositeRendered only if no newer revision has appeared. Export reuses its last file
 * while the revision still matches. Project load and clear suppress per-item events and then raise
 * a single refresh.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DiscImageStudio.Core;
using DiscImageStudio.Localization;
using DiscImageStudio.Services;

namespace DiscImageStudio.ViewModels;

/// <summary>Owns the editable layer stack, the composite preview and the tone controls.</summary>
public partial class DesignViewModel : ObservableObject
{
    public const double DiscRadiusMm = 60.0;
    public const double HubRadiusMm = 15.0;

    /// <summary>
    /// Pixel size used for the debounced preview; export renders at 8192 and the project thumbnail
    /// at 256.
    /// </summary>
    private const int PreviewCompositeSize = 2048;
    /// <summary>
    /// Each ScheduleComposite restarts this interval, so edits arriving 100 ms apart produce one
    /// render, 450 ms after the last edit.
    /// </summary>
    private static readonly TimeSpan CompositeDebounce = TimeSpan.FromMilliseconds(450);

    private readonly ShellViewModel _shell;
    private readonly DiscParametersState _state;
    private readonly System.Windows.Threading.DispatcherTimer _compositeTimer;
    /// <summary>
    /// Incremented on every scheduled composite and on clear; a render reads it first and compares
    /// it afterwards, so a result that is out of date is discarded.
    /// </summary>
    private long _compositeRevision;
    /// <summary>
    /// True only while LoadLayers or ClearLayers rebuild the collection, so that bulk changes do
    /// not fire one edit and one render per item.
    /// </summary>
    private bool _suppressLayerEvents;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(CanMoveSelectedUp), nameof(CanMoveSelectedDown), nameof(HasSelectionVisibility))]
    private DesignLayerViewModel? _selectedLayer;

    private string? _lastExportPath;
    /// <summary>
    /// -1 never equals a revision, because the counter starts at 0 and only increases, so nothing
    /// counts as rendered until a render records its revision.
    /// </summary>
    private long _previewRenderedRevision = -1;
    private long _exportRenderedRevision = -1;

    public ObservableCollection<DesignLayerViewModel> Layers { get; } = new();

    /// <summary>
    /// These defaults equal the CD fallbacks used by RefreshGeometry.
    /// </summary>
    public double ContentInnerRadiusMm { get; private set; } = 24.5;
    public double ContentOuterRadiusMm { get; private set; } = 56.8;

    public DesignViewModel(ShellViewModel shell, DiscParametersState state, System.Windows.Threading.Dispatcher dispatcher)
    {
        _shell = shell;
        _state = state;
        _compositeTimer = new System.Windows.Threading.DispatcherTimer { Interval = CompositeDebounce };
        _compositeTimer.Tick += (_, _) =>
        {
            // Stopping makes the timer one-shot; without this it would re-render every 450 ms
            // after the first edit.
            _compositeTimer.Stop();
            // The task is discarded, so render failures must be handled inside
            // RenderPreviewCompositeAsync, which logs them and shows a toast.
            _ = RenderPreviewCompositeAsync();
        };

        ImportImagesCommand = new RelayCommand(ImportImages, () => !_shell.IsBusy);
        RemoveSelectedCommand = new RelayCommand(RemoveSelected, () => SelectedLayer is not null && !_shell.IsBusy);
        MoveSelectedUpCommand = new RelayCommand(MoveSelectedUp, () => CanMoveSelectedUp && !_shell.IsBusy);
        MoveSelectedDownCommand = new RelayCommand(MoveSelectedDown, () => CanMoveSelectedDown && !_shell.IsBusy);
        // This command has no can-execute check, so it stays enabled while busy. Flipping
        // IsVisible reaches the SubscribeLayer handler, which schedules a new composite.
        ToggleVisibilityCommand = new RelayCommand<DesignLayerViewModel?>(layer =>
        {
            if (layer is not null)
            {
                layer.IsVisible = !layer.IsVisible;
            }
        });
        Layers.CollectionChanged += Layers_CollectionChanged;
        // The commands depend on IsBusy, so they are re-queried whenever it changes.
        _shell.BusyChanged += () =>
        {
            ImportImagesCommand.NotifyCanExecuteChanged();
            NotifySelectionCommands();
        };
        Tone = new ToneViewModel(shell, state, this);
    }

    public ToneViewModel Tone { get; }

    internal void Relocalize() => Tone.Relocalize();

    // ---- navigation and the shared file step ---------------------------
    public DiscParametersState State => _state;

    public RelayCommand BrowseDataCommand => _shell.Export.BrowseDataCommand;

    public bool HasLayers => Layers.Count > 0;

    public long CompositeRevision => _compositeRevision;

    public IRelayCommand<Workspace> NavigateCommand => _shell.NavigateCommand;

    public bool HasSelection => SelectedLayer is not null;

    public Visibility HasSelectionVisibility => HasSelection ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// IndexOf returns -1 for a layer that is not in the collection, which fails this check;
    /// MoveSelectedDown repeats the index &gt;= 0 test itself.
    /// </summary>
    private bool CanMoveSelectedUp => SelectedLayer is not null && Layers.IndexOf(SelectedLayer) > 0;

    private bool CanMoveSelectedDown => SelectedLayer is not null && Layers.IndexOf(SelectedLayer) < Layers.Count - 1;

    public RelayCommand ImportImagesCommand { get; }
    public RelayCommand RemoveSelectedCommand { get; }
    public RelayCommand MoveSelectedUpCommand { get; }
    public RelayCommand MoveSelectedDownCommand { get; }
    public RelayCommand<DesignLayerViewModel?> ToggleVisibilityCommand { get; }

    // ---- disc geometry -------------------------------------------------

    public OpticalDiscFamily Family { get; private set; } = OpticalDiscFamily.Cd;

    public bool IsCd => Family == OpticalDiscFamily.Cd;
    public bool IsDvd => Family == OpticalDiscFamily.Dvd;
    public bool IsBluRay => Family == OpticalDiscFamily.BluRay;

    public string FamilyLabel => Family switch
    {
        OpticalDiscFamily.Dvd => "DVD",
        OpticalDiscFamily.BluRay => "BD",
        _ => "CD"
    };

    /// <summary>
    /// Render/export canvas outer radius. The CD stage uses a fixed 57.5 mm radius;
    /// DVD and Blu-ray use the content outer radius.
    /// </summary>
    public double CanvasOuterRadiusMm => IsCd ? 57.5 : ContentOuterRadiusMm;

    public event Action? DesignEdited;
    public event Action? CanvasChanged;
    public event Action<string?>? CompositeRendered;

    partial void OnSelectedLayerChanged(DesignLayerViewModel? value)
    {
        NotifySelectionCommands();
        CanvasChanged?.Invoke();
    }

    // ---- layer stack ---------------------------------------------------

    private void Layers_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // HasLayers is raised even while suppressed, so bindings stay current during a bulk load
        // or clear.
        OnPropertyChanged(nameof(HasLayers));
        if (_suppressLayerEvents)
        {
            return;
        }
        DesignEdited?.Invoke();
        CanvasChanged?.Invoke();
        NotifySelectionCommands();
        ScheduleComposite();
    }

    /// <summary>
    /// CanvasChanged fires for any named property, so the canvas redraws even during suppression.
    /// Only the listed transform, visibility, image and name properties count as design edits that
    /// mark the project and trigger a composite.
    /// </summary>
    private void SubscribeLayer(DesignLayerViewModel layer)
    {
        layer.PropertyChanged += (_, args) =>
        {
            // A null name means every property changed; such notifications are ignored completely.
            if (args.PropertyName is null)
            {
                return;
            }
            CanvasChanged?.Invoke();
            if (args.PropertyName is nameof(DesignLayerViewModel.TranslateXMm) or nameof(DesignLayerViewModel.TranslateYMm)
                or nameof(DesignLayerViewModel.RotationDeg) or nameof(DesignLayerViewModel.Scale)
                or nameof(DesignLayerViewModel.IsVisible) or nameof(DesignLayerViewModel.ImagePath) or nameof(DesignLayerViewModel.Name)
                && !_suppressLayerEvents)
            {
                DesignEdited?.Invoke();
                ScheduleComposite();
                NotifySelectionCommands();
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
        // When there is no dialog service, or the user picks nothing, the import does nothing.
        var paths = _shell.Dialogs?.PickImages();
        if (paths is null || paths.Length == 0)
        {
            return;
        }
        DesignLayerViewModel? firstAdded = null;
        var unreadable = new List<string>();
        foreach (var path in paths)
        {
            var layer = new DesignLayerViewModel { ImagePath = path, Name = Path.GetFileName(path) };
            // A file that fails to load is left out of the stack. Its path is collected so that
            // all failures are reported together in a single toast.
            if (!layer.LoadImage(ContentOuterRadiusMm))
            {
                unreadable.Add(path);
                continue;
            }
            SubscribeLayer(layer);
            // Each import goes on top. Picking A, B, C gives [C, B, A], and firstAdded (the first
            // readable pick, A) is selected.
            Layers.Insert(0, layer);
            // Each Insert fires CollectionChanged and schedules a composite, but the debounce
            // turns the whole batch into one render.
            firstAdded ??= layer;
        }
        if (firstAdded is not null)
        {
            SelectedLayer = firstAdded;
        }
        if (unreadable.Count > 0)
        {
            _shell.ShowToast(L.T("图片无法导入"), string.Join("\n", unreadable), ToastKind.Warning);
        }
    }

    private void RemoveSelected()
    {
        var layer = SelectedLayer;
        if (layer is null)
        {
            return;
        }
        var index = Layers.IndexOf(layer);
        Layers.Remove(layer);
        // The selection moves to the layer now at the removed index, or to the new last layer. For
        // example, removing index 2 of three layers leaves two, Math.Min(2, 1) gives 1, and the
        // new bottom layer is selected.
        SelectedLayer = Layers.Count == 0 ? null : Layers[Math.Min(index, Layers.Count - 1)];
    }

    private void MoveSelectedUp()
    {
        var layer = SelectedLayer;
        if (layer is null)
        {
            return;
        }
        int index = Layers.IndexOf(layer);
        if (index > 0)
        {
            // Move raises CollectionChanged, which re-queries the move commands; the selected
            // layer stays the same object.
            Layers.Move(index, index - 1);
        }
    }

    private void MoveSelectedDown()
    {
        var layer = SelectedLayer;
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

    /// <summary>Drag-and-drop reordering of a layer to a slot index.</summary>
    public void MoveLayer(DesignLayerViewModel layer, int slotIndex)
    {
        if (_shell.IsBusy)
        {
            return;
        }
        var oldIndex = Layers.IndexOf(layer);
        if (oldIndex < 0)
        {
            return;
        }
        // slotIndex counts the gaps between rows, and the dragged row still fills one of them. For
        // example, with [A, B, C] and A dragged to slot 2 (between B and C), adjusted becomes 1,
        // giving [B, A, C]. Dropping onto slot 0 or 1 leaves A where it was.
        var adjusted = slotIndex > oldIndex ? slotIndex - 1 : slotIndex;
        // Slot Count (after the last row) becomes Count - 1 after the adjustment, and the clamp
        // keeps any other out-of-range slot inside the list.
        adjusted = Math.Clamp(adjusted, 0, Layers.Count - 1);
        if (adjusted == oldIndex)
        {
            return;
        }
        Layers.Move(oldIndex, adjusted);
        SelectedLayer = layer;
    }

    // ---- geometry sync from the shared parameter step ------------------

    public void RefreshGeometry()
    {
        var (innerRaw, outerRaw, fallbackInner, fallbackOuter) = Family switch
        {
            OpticalDiscFamily.Dvd => (_state.DvdInnerRadius, _state.DvdOuterRadius, 24.0, 58.0),
            OpticalDiscFamily.BluRay => (_state.BdInnerRadius, _state.BdOuterRadius, 24.0, 58.0),
            _ => (_state.CdInnerRadius, _state.CdOuterRadius, 24.5, 56.8)
        };

        ContentInnerRadiusMm = ParseMm(innerRaw, fallbackInner);
        ContentOuterRadiusMm = ParseMm(outerRaw, fallbackOuter);
        // Only the outer radius is reset. For example, on CD an inner value of "30" with an outer
        // value of "20" gives an outer radius of 56.8 while the inner radius stays at 30.
        if (ContentOuterRadiusMm <= ContentInnerRadiusMm)
        {
            ContentOuterRadiusMm = fallbackOuter;
        }

        CanvasChanged?.Invoke();
        // The composite spans the outer radius, so a new radius needs a new render.
        ScheduleComposite();
    }

    public void SetDiscFamily(OpticalDiscFamily family)
    {
        Family = family;
        // These computed properties have no setters that raise notifications, so each one is
        // raised here by hand.
        OnPropertyChanged(nameof(Family));
        OnPropertyChanged(nameof(IsCd));
        OnPropertyChanged(nameof(IsDvd));
        OnPropertyChanged(nameof(IsBluRay));
        OnPropertyChanged(nameof(FamilyLabel));
        OnPropertyChanged(nameof(CanvasOuterRadiusMm));
        RefreshGeometry();
    }

    private static double ParseMm(string raw, double fallback)
    {
        // The invariant culture is tried first so that "56.8" works everywhere. Zero, negative,
        // NaN and infinite values fall through to the next attempt.
        if (double.TryParse(raw.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value) && double.IsFinite(value) && value > 0)
        {
            return value;
        }
        // This second attempt accepts culture-specific input such as "56,8" under a comma-decimal
        // culture; the invariant parse rejects it because NumberStyles.Float does not allow
        // thousands separators.
        if (double.TryParse(raw.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value) && double.IsFinite(value) && value > 0)
        {
            return value;
        }
        return fallback;
    }

    // ---- project round trip --------------------------------------------

    /// <summary>
    /// Decodes every layer's image off the UI thread (both resolution tiers), so
    /// <see cref="LoadLayers"/> never blocks the dispatcher on decode.
    /// </summary>
    public async System.Threading.Tasks.Task<Dictionary<string, (System.Windows.Media.Imaging.BitmapSource Image, System.Windows.Media.Imaging.BitmapSource? Thumbnail)>> PreloadLayerImagesAsync(
        IReadOnlyList<ProjectLayer> layers)
    {
        // Paths are de-duplicated without regard to case, so each file is decoded once. The
        // dictionary built below uses the same comparer, so LoadLayers can find an entry even when
        // the casing differs.
        var paths = layers.Select(layer => layer.ImagePath)
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (paths.Length == 0)
        {
            return new();
        }
        return await System.Threading.Tasks.Task.Run(() =>
        {
            var results = new Dictionary<string, (System.Windows.Media.Imaging.BitmapSource Image, System.Windows.Media.Imaging.BitmapSource? Thumbnail)>(StringComparer.OrdinalIgnoreCase);
            // Dictionary is not safe for concurrent writes, so each insert is made under this
            // lock.
            var gate = new object();
            // Decoding runs on at most four workers.
            System.Threading.Tasks.Parallel.ForEach(paths, new ParallelOptions { MaxDegreeOfParallelism = Math.Min(4, Environment.ProcessorCount) }, path =>
            {
                var decoded = (DesignComposer.DecodeFrozenImage(path), DesignComposer.DecodeThumbnail(path));
                lock (gate)
                {
                    results[path] = decoded;
                }
            });
            return results;
        });
    }

    public void LoadLayers(IReadOnlyList<ProjectLayer> layers, IReadOnlyDictionary<string, (System.Windows.Media.Imaging.BitmapSource Image, System.Windows.Media.Imaging.BitmapSource? Thumbnail)>? preloadedImages = null)
    {
        _suppressLayerEvents = true;
        try
        {
            SelectedLayer = null;
            Layers.Clear();
            var unreadable = new List<string>();
            // Saved layers are ordered bottom first (see CaptureLayers), while Layers is ordered
            // top first. Reversing the saved list and appending therefore restores the order:
            // saved [A, B] becomes Layers [B, A].
            foreach (var saved in layers.Reverse())
            {
                var layer = new DesignLayerViewModel
                {
                    Name = saved.Name,
                    ImagePath = saved.ImagePath,
                    IsVisible = saved.Visible,
                    TranslateXMm = saved.TranslateXMm,
                    TranslateYMm = saved.TranslateYMm,
                    RotationDeg = saved.RotationDeg,
                    Scale = saved.Scale
                };
                (System.Windows.Media.Imaging.BitmapSource Image, System.Windows.Media.Imaging.BitmapSource? Thumbnail)? preloaded = null;
                // When there is no preloaded entry for the path, null is passed to LoadImage.
                if (!string.IsNullOrEmpty(saved.ImagePath) && preloadedImages is not null && preloadedImages.TryGetValue(saved.ImagePath, out var hit))
                {
                    preloaded = hit;
                }
                if (layer.LoadImage(ContentOuterRadiusMm, preloaded))
                {
                    SubscribeLayer(layer);
                    Layers.Add(layer);
                }
                else
                {
                    // A layer whose image cannot be read is dropped from the stack, and only its
                    // path is kept for the warning.
                    unreadable.Add(saved.ImagePath);
                }
            }
            if (unreadable.Count > 0)
            {
                _shell.ShowToast(L.T("部分图层图片无法读取"), string.Join("\n", unreadable), ToastKind.Warning);
            }
        }
        finally
        {
            // The flag is cleared in finally, so an exception during loading cannot leave layer
            // events suppressed.
            _suppressLayerEvents = false;
        }

        // The selection was cleared above, so this selects the top layer when at least one layer
        // loaded.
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
        // Bumping the revision makes any render still in flight see a mismatch and drop its
        // result. Resetting both rendered revisions forces the next export to render again.
        _compositeRevision++;
        _previewRenderedRevision = -1;
        _exportRenderedRevision = -1;
        OnPropertyChanged(nameof(HasLayers));
        CanvasChanged?.Invoke();
        // Publishing null tells listeners that no composite exists now.
        CompositeRendered?.Invoke(null);
    }

    /// <summary>Captures the layer stack, bottom layer first, as project layers.</summary>
    public IReadOnlyList<ProjectLayer> CaptureLayers()
    {
        // The stack is reversed so the saved order is bottom first, which is the order LoadLayers
        // expects.
        return Layers.Reverse().Select(layer => new ProjectLayer(layer.Id, layer.Name, layer.ImagePath, layer.IsVisible, layer.TranslateXMm, layer.TranslateYMm, layer.RotationDeg, layer.Scale)).ToList();
    }

    public void ScheduleComposite()
    {
        // The counter is bumped even before the timer fires, so EnsureExportCompositeAsync sees a
        // pending edit right away.
        _compositeRevision++;
        _compositeTimer.Stop();
        _compositeTimer.Start();
    }

    internal List<DesignLayerRenderItem> BuildRenderItems()
    {
        var items = new List<DesignLayerRenderItem>();
        foreach (var layer in Layers)
        {
            // Hidden layers and layers without a decoded image are skipped; the rest are kept in
            // Layers order, top first.
            if (layer.IsVisible && layer.HasImage)
            {
                items.Add(new DesignLayerRenderItem(layer.Image!, layer.BaseWidthMm, layer.BaseHeightMm, layer.TranslateXMm, layer.TranslateYMm, layer.RotationDeg, layer.Scale));
            }
        }
        return items;
    }

    private async Task RenderPreviewCompositeAsync()
    {
        // The revision is captured together with the items, so an edit made during the await is
        // detected below.
        var revision = _compositeRevision;
        var items = BuildRenderItems();
        string? outputPath = null;
        // With no visible images, outputPath stays null, and that null is still published so
        // listeners clear the preview.
        if (items.Count > 0)
        {
            try
            {
                // There is one fixed file per family, and each render overwrites it.
                var tempName = Family switch
                {
                    OpticalDiscFamily.Dvd => "design-composite-dvd.png",
                    OpticalDiscFamily.BluRay => "design-composite-bd.png",
                    _ => "design-composite-cd.png"
                };
                outputPath = TempFiles.GetCacheFilePath(tempName);
                // The 0 return value exists only to satisfy a value-returning delegate and is
                // ignored.
                await StaWorker.RunAsync(() =>
                {
                    DesignComposer.Render(items, CanvasOuterRadiusMm, PreviewCompositeSize, outputPath);
                    return 0;
                });
            }
            catch (Exception ex)
            {
                // On failure nothing is published, so the previous preview remains on screen.
                _shell.AppendLog(JobDiagnostics.FormatLog(L.T("设计合成失败"), ex));
                _shell.ShowToast(L.T("设计合成失败"), ex.Message, ToastKind.Error);
                return;
            }
        }

        if (revision != _compositeRevision)
        {
            return; // a newer edit already scheduled another render
        }

        _previewRenderedRevision = revision;
        CompositeRendered?.Invoke(outputPath);
    }

    /// <summary>Lazily renders the print-resolution composite for export, cached by composite revision.</summary>
    public async System.Threading.Tasks.Task<string> EnsureExportCompositeAsync()
    {
        if (!HasLayers)
        {
            throw new ArgumentException(L.T("请先在设计页导入图片。"));
        }
        // The cached file is reused only when no edit or clear has happened since it was rendered
        // and the file still exists on disk.
        if (_exportRenderedRevision == _compositeRevision && _lastExportPath is not null && File.Exists(_lastExportPath))
        {
            return _lastExportPath;
        }
        // The revision is read with the items, before the render: an edit made while it runs bumps
        // the revision, so this output is not taken as current and the next call renders again.
        var revision = _compositeRevision;
        var items = BuildRenderItems();
        var tempName = Family switch
        {
            OpticalDiscFamily.Dvd => "design-composite-dvd-export.png",
            OpticalDiscFamily.BluRay => "design-composite-bd-export.png",
            _ => "design-composite-cd-export.png"
        };
        var outputPath = TempFiles.GetCacheFilePath(tempName);
        await StaWorker.RunAsync(() =>
        {
            // Exceptions from this print-resolution render are not caught here, so they propagate
            // to the caller of EnsureExportCompositeAsync.
            DesignComposer.Render(items, CanvasOuterRadiusMm, 8192, outputPath);
            return 0;
        });
        // The revision captured before the render is recorded, not the current one, so edits made
        // during the render still invalidate the cache.
        _exportRenderedRevision = revision;
        _lastExportPath = outputPath;
        return outputPath;
    }

    /// <summary>Small PNG of the current composite for the optional project thumbnail.</summary>
    public async System.Threading.Tasks.Task<string?> RenderThumbnailAsync()
    {
        // Returns the 256 px composite PNG as a Base64 string, or null when there are no layers.
        if (!HasLayers)
        {
            return null;
        }
        string? outputPath = null;
        try
        {
            var items = BuildRenderItems();
            outputPath = TempFiles.GetCacheFilePath("design-thumbnail.png");
            await StaWorker.RunAsync(() =>
            {
                DesignComposer.Render(items, CanvasOuterRadiusMm, 256, outputPath);
                return 0;
            });
            // Only IO and access errors are caught below. Any other exception propagates, and
            // outputPath in the log may be null if the failure happened before it was assigned.
            return Convert.ToBase64String(await File.ReadAllBytesAsync(outputPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _shell.AppendLog(JobDiagnostics.FormatLog(L.F($"生成可选工程缩略图：{outputPath}"), ex, blankLine: true));
            return null; // The thumbnail is optional project metadata.
        }
    }
}
