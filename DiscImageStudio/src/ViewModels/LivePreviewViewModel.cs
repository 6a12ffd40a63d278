using System.ComponentModel;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DiscImageStudio.BluRay;
using DiscImageStudio.Core;
using DiscImageStudio.Localization;
using DiscImageStudio.Services;

namespace DiscImageStudio.ViewModels;

/// <summary>
/// The Preview page: for a Blu-ray design, the projection of the latest design composite along
/// the disc's track and the readback of a generated image on the measured geometry, each rendered
/// off the UI thread to a cache PNG while the page is shown. <see cref="Inspector"/> is its
/// parameter card. CD and DVD have no renderer in this program.
/// </summary>
public sealed partial class LivePreviewViewModel : ObservableObject
{
    private readonly ShellViewModel _shell;
    private readonly DiscParametersState _state;
    private readonly DesignViewModel _design;
    private readonly CoalescedRender _projection;
    private readonly CoalescedRender _readback;
    private string? _compositePath;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasProjection))]
    private BitmapSource? _projectionImage;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasReadback))]
    private BitmapSource? _readbackImage;

    public LivePreviewViewModel(ShellViewModel shell, DiscParametersState state, DesignViewModel design)
    {
        _shell = shell;
        _state = state;
        _design = design;
        _projection = new CoalescedRender(RenderProjectionAsync);
        _readback = new CoalescedRender(RenderReadbackAsync);
        Inspector = new PreviewInspectorViewModel(shell, state);
        Inspector.SetFamily(design.Family);
        RefreshCommand = new RelayCommand(Refresh);
        design.CompositeRendered += path =>
        {
            _compositePath = path;
            Request(_projection);
        };
        design.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(DesignViewModel.Family))
                return;
            Inspector.SetFamily(design.Family);
            OnPropertyChanged(nameof(IsBluRay));
            Refresh();
        };
        state.PropertyChanged += State_PropertyChanged;
        shell.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(ShellViewModel.CurrentWorkspace))
                return;
            if (_projection.Stale)
                Request(_projection);
            if (_readback.Stale)
                Request(_readback);
        };
    }

    /// <summary>The parameter card: artifact, measured geometry and preview size of the design's family.</summary>
    public PreviewInspectorViewModel Inspector { get; }

    /// <summary>Renders both previews again, e.g. after the measured geometry or the preview size changed.</summary>
    public RelayCommand RefreshCommand { get; }

    public bool IsBluRay => _design.IsBluRay;

    public bool HasProjection => ProjectionImage is not null;

    public bool HasReadback => ReadbackImage is not null;

    internal void Relocalize() => Inspector.Relocalize();

    /// <summary>
    /// Makes a newly written Blu-ray image the one read back; the same path written again is read
    /// again, with its new sidecar.
    /// </summary>
    internal void OfferImage(string isoPath)
    {
        if (_state.BdIsoPath != isoPath)
        {
            _state.BdIsoPath = isoPath;
            return;
        }
        BringBackSidecar();
        Request(_readback);
    }

    private void State_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(DiscParametersState.Tone):
            case nameof(DiscParametersState.BdInvertMapping):
                Request(_projection);
                break;
            case nameof(DiscParametersState.BdIsoPath):
                BringBackSidecar();
                Request(_readback);
                break;
            case nameof(DiscParametersState.DvdIsoPath):
            case nameof(DiscParametersState.CdTrackPath):
                LogNoRenderer();
                break;
        }
    }

    private void Refresh()
    {
        if (!_design.IsBluRay)
        {
            ProjectionImage = null;
            ReadbackImage = null;
            LogNoRenderer();
            return;
        }
        Request(_projection);
        Request(_readback);
    }

    /// <summary>
    /// Renders now while the Preview page is shown; otherwise the preview waits until the page is
    /// shown, so design edits and exports elsewhere do not read and render in the background.
    /// </summary>
    private void Request(CoalescedRender preview)
    {
        preview.Stale = _shell.CurrentWorkspace != Workspace.Preview;
        if (!preview.Stale)
            _ = preview.RequestAsync();
    }

    /// <summary>Only the current family's artifact is reported, so loading a project stays quiet for the others.</summary>
    private void LogNoRenderer()
    {
        if (!_design.IsBluRay && Inspector.ArtifactPath.Trim().Length > 0)
            _shell.AppendLog(L.F($"[{DateTime.Now:HH:mm:ss}] 本程序不含 {_design.FamilyLabel} 预览渲染器，未生成预览。\n"));
    }

    /// <summary>
    /// The same-named sidecar of a chosen Blu-ray image brings back the tone and the drawing range
    /// it was written with; the measured geometry stays as the user set it.
    /// </summary>
    private void BringBackSidecar()
    {
        BluRayIsoMetadata? sidecar = TryLoadSidecar(_state.BdIsoPath);
        if (sidecar is null)
        {
            _state.BdDrawingStartSector = "0";
            _state.BdDrawingEndSectorExclusive = "0";
            return;
        }
        _state.BdDrawingStartSector = sidecar.DrawingStartSector.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _state.BdDrawingEndSectorExclusive = sidecar.DrawingEndSectorExclusive.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _state.ToneDitherStrength = sidecar.Tone.DitherStrength;
        _state.ToneLevels = sidecar.Tone.Levels;
        _state.ToneBrightness = sidecar.Tone.Brightness;
        _state.ToneSrgbLinearization = sidecar.Tone.SrgbLinearization;
    }

    /// <summary>A blank path or an unreadable sidecar counts as none.</summary>
    private static BluRayIsoMetadata? TryLoadSidecar(string isoPath)
    {
        try
        {
            return string.IsNullOrWhiteSpace(isoPath) ? null : BluRayIsoMetadata.TryLoad(isoPath.Trim());
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The design composite drawn along the nominal track with the current tone and mapping.</summary>
    private async Task RenderProjectionAsync()
    {
        string? source = _compositePath;
        if (!_design.IsBluRay || source is null)
        {
            ProjectionImage = null;
            return;
        }
        try
        {
            ProjectGeometry geometry = ProjectSession.CaptureGeometry(OpticalDiscFamily.BluRay, _state);
            var disc = new BluRayDiscParameters(checked((uint)geometry.Sectors), 1, geometry.InnerRadiusMm, geometry.OuterRadiusMm,
                0.0, geometry.PitchLinear, geometry.PitchQuadratic, geometry.PitchCubic);
            int size = PreviewSize();
            bool invert = _state.BdInvertMapping;
            ToneProfile tone = _state.Tone.Normalized();
            string output = TempFiles.GetCacheFilePath("preview-bd-projection.png");
            ProjectionImage = await StaWorker.RunAsync(() =>
            {
                BluRayPreviewRenderer.RenderProjection(source, output, disc, size, invert, tone);
                return DesignComposer.DecodeFrozenImage(output);
            });
        }
        catch (Exception ex)
        {
            _shell.AppendLog(JobDiagnostics.FormatLog(L.T("蓝光投影预览失败"), ex));
        }
    }

    /// <summary>
    /// The chosen image read back on the measured geometry, over the sector count and drawing range
    /// of its sidecar (the whole disc of the project's sector count without one). When the image
    /// holds files, the file region outside the drawing is marked.
    /// </summary>
    private async Task RenderReadbackAsync()
    {
        string iso = _state.BdIsoPath.Trim();
        if (!_design.IsBluRay || iso.Length == 0)
        {
            ReadbackImage = null;
            return;
        }
        try
        {
            BluRayIsoMetadata? sidecar = TryLoadSidecar(iso);
            uint sectors = sidecar?.TotalSectors
                ?? checked((uint)ParameterParser.ParsePositiveLong(_state.BdTotalSectors, L.T("蓝光总扇区数")));
            var actual = new BluRayDiscParameters(sectors, 1,
                ParameterParser.ParsePositiveDouble(_state.BdActualInnerRadius, L.T("实测内半径")),
                ParameterParser.ParsePositiveDouble(_state.BdActualOuterRadius, L.T("实测外半径")),
                0.0,
                ParameterParser.ParseDouble(_state.BdActualPitchLinear, L.T("相对一次项")),
                ParameterParser.ParseDouble(_state.BdActualPitchQuadratic, L.T("相对二次项")),
                ParameterParser.ParseDouble(_state.BdActualPitchCubic, L.T("相对三次项")));
            uint start = sidecar?.DrawingStartSector ?? 0;
            uint end = sidecar?.DrawingEndSectorExclusive ?? sectors;
            bool hasFiles = sidecar?.DataDirectory is not null;
            int size = PreviewSize();
            string output = TempFiles.GetCacheFilePath("preview-bd-readback.png");
            ReadbackImage = await StaWorker.RunAsync(() =>
            {
                BluRayPreviewRenderer.RenderReadback(iso, output, actual, size, default, start, end);
                if (hasFiles)
                    FileRegionPreviewOverlay.ApplyBluRay(output, actual, start, end);
                return DesignComposer.DecodeFrozenImage(output);
            });
        }
        catch (Exception ex)
        {
            _shell.AppendLog(JobDiagnostics.FormatLog(L.T("蓝光回读预览失败"), ex));
        }
    }

    /// <summary>The renderer checks the range (64 to 8192 pixels).</summary>
    private int PreviewSize()
        => checked((int)ParameterParser.ParsePositiveLong(_state.BdPreviewSize, L.T("预览尺寸")));
}
