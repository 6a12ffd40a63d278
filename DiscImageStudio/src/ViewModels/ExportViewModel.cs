using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DiscImageStudio.BluRay;
using DiscImageStudio.Core;
using DiscImageStudio.Localization;
using DiscImageStudio.Services;

namespace DiscImageStudio.ViewModels;

/// <summary>
/// The Export page's view model: the output fields of the family the design targets, as
/// <see cref="ProjectSession"/> maps them, and the export, which writes the design composite into
/// a Blu-ray image. It also holds the choice of the folder written to the disc, which the Design
/// page's Files card shares.
/// </summary>
public partial class ExportViewModel : ObservableObject
{
    private readonly ShellViewModel _shell;
    private readonly DiscParametersState _state;
    private readonly IOpticalDiscModule _bluRayModule;

    /// <summary>The image written by the last export, offered to the Preview page; null before one.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasResult))]
    private string? _resultPath;

    public ExportViewModel(ShellViewModel shell, DiscParametersState state, IOpticalDiscModule bluRayModule)
    {
        _shell = shell;
        _state = state;
        _bluRayModule = bluRayModule;
        BrowseDataCommand = new RelayCommand(BrowseData);
        BrowseOutputCommand = new RelayCommand(BrowseOutput);
        ExportCommand = new AsyncRelayCommand(ExportAsync, () => !_shell.IsBusy);
        _shell.BusyChanged += ExportCommand.NotifyCanExecuteChanged;
        _shell.Design.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName != nameof(DesignViewModel.Family))
                return;
            foreach (string property in FamilyProperties)
                OnPropertyChanged(property);
        };
        _state.PropertyChanged += State_PropertyChanged;
    }

    public RelayCommand BrowseOutputCommand { get; }

    public AsyncRelayCommand ExportCommand { get; }

    public IRelayCommand<Workspace> NavigateCommand => _shell.NavigateCommand;

    public bool HasResult => ResultPath is not null;

    /// <summary>Only the Blu-ray family has an image generator in this program.</summary>
    public bool IsBluRay => _shell.Design.IsBluRay;

    public string OutputPath
    {
        get => _shell.Design.Family switch
        {
            OpticalDiscFamily.Dvd => _state.DvdOutputPath,
            OpticalDiscFamily.BluRay => _state.BdOutputPath,
            _ => _state.CdOutputPath,
        };
        set
        {
            switch (_shell.Design.Family)
            {
                case OpticalDiscFamily.Dvd: _state.DvdOutputPath = value; break;
                case OpticalDiscFamily.BluRay: _state.BdOutputPath = value; break;
                default: _state.CdOutputPath = value; break;
            }
        }
    }

    public string? DataDirectory
    {
        get => _shell.Design.Family switch
        {
            OpticalDiscFamily.Dvd => _state.DvdDataDirectory,
            OpticalDiscFamily.BluRay => _state.BdDataDirectory,
            _ => _state.CdDataDirectory,
        };
        set
        {
            switch (_shell.Design.Family)
            {
                case OpticalDiscFamily.Dvd: _state.DvdDataDirectory = value; break;
                case OpticalDiscFamily.BluRay: _state.BdDataDirectory = value; break;
                default: _state.CdDataDirectory = value; break;
            }
        }
    }

    public string VolumeLabel
    {
        get => _shell.Design.Family switch
        {
            OpticalDiscFamily.Dvd => _state.DvdVolumeLabel,
            OpticalDiscFamily.BluRay => _state.BdVolumeLabel,
            _ => _state.CdVolumeLabel,
        };
        set
        {
            switch (_shell.Design.Family)
            {
                case OpticalDiscFamily.Dvd: _state.DvdVolumeLabel = value; break;
                case OpticalDiscFamily.BluRay: _state.BdVolumeLabel = value; break;
                default: _state.CdVolumeLabel = value; break;
            }
        }
    }

    public bool FilesAtOuterRing
    {
        get => _shell.Design.Family switch
        {
            OpticalDiscFamily.Dvd => _state.DvdFilesAtOuterRing,
            OpticalDiscFamily.BluRay => _state.BdFilesAtOuterRing,
            _ => _state.CdFilesAtOuterRing,
        };
        set
        {
            switch (_shell.Design.Family)
            {
                case OpticalDiscFamily.Dvd: _state.DvdFilesAtOuterRing = value; break;
                case OpticalDiscFamily.BluRay: _state.BdFilesAtOuterRing = value; break;
                default: _state.CdFilesAtOuterRing = value; break;
            }
        }
    }

    /// <summary>Blu-ray only: swaps the 3T/6T assignment of dark and light.</summary>
    public bool InvertMapping
    {
        get => _state.BdInvertMapping;
        set => _state.BdInvertMapping = value;
    }

    /// <summary>The properties that read the design's family.</summary>
    private static readonly string[] FamilyProperties =
    [
        nameof(IsBluRay), nameof(OutputPath), nameof(DataDirectory), nameof(VolumeLabel), nameof(FilesAtOuterRing),
    ];

    private void State_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        string? property = e.PropertyName switch
        {
            nameof(DiscParametersState.CdOutputPath) or nameof(DiscParametersState.DvdOutputPath)
                or nameof(DiscParametersState.BdOutputPath) => nameof(OutputPath),
            nameof(DiscParametersState.CdDataDirectory) or nameof(DiscParametersState.DvdDataDirectory)
                or nameof(DiscParametersState.BdDataDirectory) => nameof(DataDirectory),
            nameof(DiscParametersState.CdVolumeLabel) or nameof(DiscParametersState.DvdVolumeLabel)
                or nameof(DiscParametersState.BdVolumeLabel) => nameof(VolumeLabel),
            nameof(DiscParametersState.CdFilesAtOuterRing) or nameof(DiscParametersState.DvdFilesAtOuterRing)
                or nameof(DiscParametersState.BdFilesAtOuterRing) => nameof(FilesAtOuterRing),
            nameof(DiscParametersState.BdInvertMapping) => nameof(InvertMapping),
            _ => null,
        };
        if (property is not null)
            OnPropertyChanged(property);
    }

    /// <summary>A CD without files is written as a WAV track; every other output is an ISO.</summary>
    private void BrowseOutput()
    {
        bool track = _shell.Design.IsCd && !_state.HasCdFiles;
        string filter = track
            ? L.T("WAV 音轨") + "|*.wav|" + L.T("所有文件") + "|*.*"
            : L.T("ISO 镜像") + "|*.iso|" + L.T("所有文件") + "|*.*";
        string? picked = _shell.Dialogs?.PickSaveFile(L.T("选择镜像输出位置"), filter, OutputPath);
        if (picked is not null)
            OutputPath = picked;
    }

    /// <summary>
    /// Writes the design's export composite into a Blu-ray image through the program's module,
    /// with the state's geometry, pitch, tone and outputs; the module runs on the thread pool and
    /// reports its progress here on the UI thread. The image then becomes the Preview page's
    /// readback. CD and DVD have no generator in this program: the log says so and nothing changes.
    /// </summary>
    private async Task ExportAsync()
    {
        if (!_shell.Design.IsBluRay)
        {
            _shell.AppendLog(L.F($"[{DateTime.Now:HH:mm:ss}] 本程序不含 {_shell.Design.FamilyLabel} 镜像生成器，导出未做任何更改。\n"));
            return;
        }

        _shell.IsBusy = true;
        _shell.IsJobRunning = true;
        _shell.JobHasResult = false;
        _shell.IsJobDockExpanded = true;
        try
        {
            string output = ProjectSession.RequireOutput(_state.BdOutputPath, L.T("蓝光 ISO 输出位置"));
            List<string> arguments = BuildArguments(output);
            _shell.AppendLog(L.F($"[{DateTime.Now:HH:mm:ss}] 正在合成导出图像…\n"));
            string composite = await _shell.Design.EnsureExportCompositeAsync();
            arguments.Add("--input=" + composite);
            _shell.AppendLog(L.F($"[{DateTime.Now:HH:mm:ss}] 正在生成蓝光镜像：{output}\n"));

            // Progress<T> posts each report to the UI thread; every tenth is logged.
            int loggedTenths = -1;
            var progress = new Progress<DiscJobProgress>(report =>
            {
                int tenths = (int)Math.Floor(Math.Clamp(report.Fraction, 0.0, 1.0) * 10);
                if (tenths <= loggedTenths)
                    return;
                loggedTenths = tenths;
                _shell.AppendLog(L.F($"[{DateTime.Now:HH:mm:ss}] {report.Fraction:P0} · {report.Message}\n"));
            });
            DiscJobResult result = await _bluRayModule.ExecuteAsync(
                new DiscJobRequest(BluRayDiscModule.ModuleId, "bd-generate", arguments), progress);
            if (!result.Succeeded)
                throw new InvalidOperationException(result.Summary);

            _shell.AppendLog(L.F($"[{DateTime.Now:HH:mm:ss}] 蓝光镜像已生成：{result.Summary}\n"));
            ResultPath = result.OutputPath ?? output;
            _shell.Preview.OfferImage(ResultPath);
            _shell.JobHasResult = true;
            _shell.ShowToast(L.T("导出完成"), ResultPath, ToastKind.Success);
        }
        catch (Exception ex)
        {
            _shell.AppendLog(JobDiagnostics.FormatLog(L.T("导出蓝光镜像失败"), ex));
            _shell.ShowToast(L.T("导出失败"), L.Error(ex), ToastKind.Error);
        }
        finally
        {
            _shell.IsJobRunning = false;
            _shell.IsBusy = false;
        }
    }

    /// <summary>
    /// The bd-generate options from the state, all but the input. The text fields
    /// are parsed as the project saves them and passed in the invariant form the module reads;
    /// a blank data directory or label is left out, so the module writes no files or its default label.
    /// </summary>
    private List<string> BuildArguments(string output)
    {
        static string Text(double value) => ParameterNumberText.ForInput(value);
        static string Flag(bool value) => value ? "true" : "false";
        ToneProfile tone = _state.Tone.Normalized();
        ProjectGeometry geometry = ProjectSession.CaptureGeometry(OpticalDiscFamily.BluRay, _state);
        var arguments = new List<string>
        {
            "--output=" + output,
            "--total-sectors=" + geometry.Sectors.ToString(CultureInfo.InvariantCulture),
            "--r0=" + Text(geometry.InnerRadiusMm),
            "--r1=" + Text(geometry.OuterRadiusMm),
            "--pitch-linear=" + Text(geometry.PitchLinear),
            "--pitch-quadratic=" + Text(geometry.PitchQuadratic),
            "--pitch-cubic=" + Text(geometry.PitchCubic),
            "--invert=" + Flag(_state.BdInvertMapping),
            "--tone-dither=" + Text(tone.DitherStrength),
            "--tone-levels=" + tone.Levels.ToString(CultureInfo.InvariantCulture),
            "--tone-brightness=" + Text(tone.Brightness),
            "--tone-gamma=" + Flag(tone.SrgbLinearization),
        };
        // The file placement only means something with files; outer without them is refused.
        if (!string.IsNullOrWhiteSpace(_state.BdDataDirectory))
        {
            arguments.Add("--data-dir=" + _state.BdDataDirectory.Trim());
            arguments.Add("--file-position=" + (_state.BdFilesAtOuterRing ? "outer" : "inner"));
        }
        if (!string.IsNullOrWhiteSpace(_state.BdVolumeLabel))
            arguments.Add("--volume-label=" + _state.BdVolumeLabel.Trim());
        return arguments;
    }

    /// <summary>Chooses the data directory of the family the design targets.</summary>
    public RelayCommand BrowseDataCommand { get; }

    private void BrowseData()
    {
        string? picked = _shell.Dialogs?.PickFolder(L.T("选择要写入光盘的文件夹"), DataDirectory);
        if (picked is null)
            return;
        DataDirectory = picked;
        // With files the CD output becomes an ISO, without cue sheet or interleave.
        if (_shell.Design.IsCd)
            _state.NormalizeCdOutputFormat();
    }
}
