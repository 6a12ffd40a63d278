/*
 * Projects the shared DiscParametersState onto one family-neutral set of properties. Each getter
 * and setter switches on the current disc family and reads or writes the matching CD, DVD or
 * Blu-ray field. Notifications flow two ways. SetFamily re-raises change events for every
 * projected property, so bindings re-read against the new family. State_PropertyChanged forwards a
 * change to a state field onto the projected property that exposes it. Commands are borrowed from
 * the shell rather than created here.
 */
using System.ComponentModel;
using System.IO;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using DiscImageStudio.Core;
using DiscImageStudio.Localization;

namespace DiscImageStudio.ViewModels;

/// <summary>
/// A thin VM projection over the shared <see cref="DiscParametersState"/>
/// for the bottom dock's "Preview Parameters" card body. Binds
/// directly through to the state's split fields (CdPreviewSize
/// / DvdPreviewSize, CdSamplesPerSector / DvdSamplesPerSector,
/// DvdActual* / CdActual*) selected by the active <see
/// cref="OpticalDiscFamily"/>, so the panel always renders exactly
/// what the user sees on the Parameters page: the two
/// pages share semantics and can't drift. Artifact browsing and
/// geometry editing stay with the existing shell commands.
/// </summary>
public class PreviewInspectorViewModel : ObservableObject
{
    private readonly ShellViewModel _shell;
    private readonly DiscParametersState _state;
    /// <summary>
    /// Holds the enum's zero value until the shell calls SetFamily. Every switch below falls back
    /// to the CD fields for any family other than Dvd or BluRay.
    /// </summary>
    private OpticalDiscFamily _family;

    // Every property that reads the family-selected field.
    private static readonly string[] ProjectedProperties =
    {
        nameof(IsDvd), nameof(IsCd), nameof(IsCdAudioArtifact), nameof(IsBluRay),
        nameof(HasSamplesPerSector),
        nameof(ArtifactLabel), nameof(ArtifactHint), nameof(BrowseArtifactCommand),
        nameof(ArtifactPath), nameof(MeasuredInnerRadius), nameof(MeasuredOuterRadius),
        nameof(MeasuredPitchLinear), nameof(MeasuredPitchQuadratic), nameof(MeasuredPitchCubic),
        nameof(MeasuredPitchSummary), nameof(PreviewSize), nameof(SamplesPerSector),
    };

    public PreviewInspectorViewModel(ShellViewModel shell, DiscParametersState state)
    {
        _shell = shell;
        _state = state;
        // Subscribing here lets edits made elsewhere on the same state, such as on the Parameters
        // page, reach this panel's bindings through State_PropertyChanged.
        _state.PropertyChanged += State_PropertyChanged;
    }

    public DiscParametersState State => _state;

    public bool IsCd => _family == OpticalDiscFamily.Cd;
    /// <summary>True when the CD artifact is not an ISO image (an audio
    /// track such as WAV or RAW). ISO inputs stay as the data session.</summary>
    public bool IsCdAudioArtifact => IsCd
        && !Path.GetExtension(_state.CdTrackPath.Trim()).Equals(".iso", System.StringComparison.OrdinalIgnoreCase);
    public bool IsDvd => _family == OpticalDiscFamily.Dvd;
    public bool IsBluRay => _family == OpticalDiscFamily.BluRay;
    /// <summary>The fixed 2048-byte UDF logical sector has no samples-
    /// per-sector axis, so the parameter is hidden for Blu-ray.</summary>
    public bool HasSamplesPerSector => !IsBluRay;

    /// <summary>Called by the shell whenever the active disc family
    /// changes.</summary>
    internal void SetFamily(OpticalDiscFamily family)
    {
        // Returning early avoids a burst of change notifications when the family has not actually
        // changed.
        if (_family == family) return;
        _family = family;
        // Every projected property is raised, not just the ones that differ, because each may now
        // read a different field. For example, switching from Cd to Dvd makes PreviewSize return
        // DvdPreviewSize instead of CdPreviewSize.
        foreach (var property in ProjectedProperties) OnPropertyChanged(property);
    }

    public string ArtifactLabel => _family switch
    {
        OpticalDiscFamily.Dvd => L.T("生成的 DVD ISO"),
        OpticalDiscFamily.BluRay => L.T("生成的蓝光 ISO"),
        _ => L.T("生成的 CD 音轨或 ISO"),
    };

    public string ArtifactHint => _family switch
    {
        OpticalDiscFamily.Dvd => L.T("可直接粘贴或浏览已生成的 ISO 镜像。"),
        OpticalDiscFamily.BluRay => L.T("可直接粘贴或浏览已生成的 ISO；同名 sidecar 会带回几何与影调。"),
        _ => L.T("可选择 WAV / RAW 音轨或 CD 数据盘 ISO。"),
    };

    /// <summary>
    /// The command is chosen per family, so Browse targets the same path field that ArtifactPath
    /// currently maps to.
    /// </summary>
    public ICommand BrowseArtifactCommand => _family switch
    {
        OpticalDiscFamily.Dvd => _shell.BrowseDvdIsoCommand,
        OpticalDiscFamily.BluRay => _shell.BrowseBluRayIsoCommand,
        _ => _shell.BrowseCdTrackCommand,
    };

    public string ArtifactPath
    {
        get => _family switch
        {
            OpticalDiscFamily.Dvd => _state.DvdIsoPath,
            OpticalDiscFamily.BluRay => _state.BdIsoPath,
            _ => _state.CdTrackPath,
        };
        // A write touches only the current family's field. The state's own PropertyChanged then
        // comes back through State_PropertyChanged and refreshes ArtifactPath.
        set
        {
            switch (_family)
            {
                case OpticalDiscFamily.Dvd: _state.DvdIsoPath = value; break;
                case OpticalDiscFamily.BluRay: _state.BdIsoPath = value; break;
                default: _state.CdTrackPath = value; break;
            }
        }
    }

    /// <summary>
    /// This command does not depend on the family, so it is not in ProjectedProperties and needs no
    /// re-raise in SetFamily.
    /// </summary>
    public ICommand EditGeometryCommand => _shell.EditProjectCommand;

    public string MeasuredInnerRadius
    {
        get => _family switch
        {
            OpticalDiscFamily.Dvd => _state.DvdActualInnerRadius,
            OpticalDiscFamily.BluRay => _state.BdActualInnerRadius,
            _ => _state.CdActualInnerRadius,
        };
        set
        {
            switch (_family)
            {
                case OpticalDiscFamily.Dvd: _state.DvdActualInnerRadius = value; break;
                case OpticalDiscFamily.BluRay: _state.BdActualInnerRadius = value; break;
                default: _state.CdActualInnerRadius = value; break;
            }
        }
    }

    public string MeasuredOuterRadius
    {
        get => _family switch
        {
            OpticalDiscFamily.Dvd => _state.DvdActualOuterRadius,
            OpticalDiscFamily.BluRay => _state.BdActualOuterRadius,
            _ => _state.CdActualOuterRadius,
        };
        set
        {
            switch (_family)
            {
                case OpticalDiscFamily.Dvd: _state.DvdActualOuterRadius = value; break;
                case OpticalDiscFamily.BluRay: _state.BdActualOuterRadius = value; break;
                default: _state.CdActualOuterRadius = value; break;
            }
        }
    }

    /// <summary>
    /// The three pitch terms and the summary always map to the DVD fields, whatever the family. On
    /// CD or Blu-ray these properties therefore read and edit the DVD values.
    /// </summary>
    public string MeasuredPitchLinear { get => _state.DvdActualPitchLinear; set => _state.DvdActualPitchLinear = value; }
    public string MeasuredPitchQuadratic { get => _state.DvdActualPitchQuadratic; set => _state.DvdActualPitchQuadratic = value; }
    public string MeasuredPitchCubic { get => _state.DvdActualPitchCubic; set => _state.DvdActualPitchCubic = value; }
    public string MeasuredPitchSummary => _state.DvdActualPitchSummary;

    public string PreviewSize
    {
        get => _family switch
        {
            OpticalDiscFamily.Dvd => _state.DvdPreviewSize,
            OpticalDiscFamily.BluRay => _state.BdPreviewSize,
            _ => _state.CdPreviewSize,
        };
        set
        {
            switch (_family)
            {
                case OpticalDiscFamily.Dvd: _state.DvdPreviewSize = value; break;
                case OpticalDiscFamily.BluRay: _state.BdPreviewSize = value; break;
                default: _state.CdPreviewSize = value; break;
            }
        }
    }

    public string SamplesPerSector
    {
        // Blu-ray has no samples-per-sector value, so the getter returns an empty string instead
        // of reading a state field.
        get => _family switch
        {
            OpticalDiscFamily.Dvd => _state.DvdSamplesPerSector,
            OpticalDiscFamily.BluRay => string.Empty,
            _ => _state.CdSamplesPerSector,
        };
        set
        {
            switch (_family)
            {
                case OpticalDiscFamily.Dvd: _state.DvdSamplesPerSector = value; break;
                // Input is discarded for Blu-ray. The empty string the getter returns stays
                // unchanged, matching HasSamplesPerSector being false.
                case OpticalDiscFamily.BluRay: break;
                default: _state.CdSamplesPerSector = value; break;
            }
        }
    }

    /// <summary>
    /// Maps the name of a changed state field to the projected property that shows it. All family
    /// variants of a field raise the same projected name, even when the change belongs to an
    /// inactive family; the binding then re-reads the active field and gets an unchanged value.
    /// State fields not listed here are ignored.
    /// </summary>
    private void State_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        void Raise(string name) => OnPropertyChanged(name);
        switch (e.PropertyName)
        {
            case nameof(DiscParametersState.CdTrackPath):
                // Changing the CD path can flip the ISO-versus-audio extension test, so
                // IsCdAudioArtifact is refreshed together with the path.
                Raise(nameof(IsCdAudioArtifact));
                Raise(nameof(ArtifactPath));
                break;
            case nameof(DiscParametersState.DvdIsoPath):
            case nameof(DiscParametersState.BdIsoPath):
                Raise(nameof(ArtifactPath));
                break;
            case nameof(DiscParametersState.CdActualInnerRadius):
            case nameof(DiscParametersState.BdActualInnerRadius):
            case nameof(DiscParametersState.DvdActualInnerRadius):
                Raise(nameof(MeasuredInnerRadius));
                break;
            case nameof(DiscParametersState.CdActualOuterRadius):
            case nameof(DiscParametersState.BdActualOuterRadius):
            case nameof(DiscParametersState.DvdActualOuterRadius):
                Raise(nameof(MeasuredOuterRadius));
                break;
            case nameof(DiscParametersState.DvdActualPitchLinear):
                Raise(nameof(MeasuredPitchLinear));
                break;
            case nameof(DiscParametersState.DvdActualPitchQuadratic):
                Raise(nameof(MeasuredPitchQuadratic));
                break;
            case nameof(DiscParametersState.DvdActualPitchCubic):
                Raise(nameof(MeasuredPitchCubic));
                break;
            case nameof(DiscParametersState.DvdActualPitchSummary):
                Raise(nameof(MeasuredPitchSummary));
                break;
            case nameof(DiscParametersState.CdPreviewSize):
            case nameof(DiscParametersState.BdPreviewSize):
            case nameof(DiscParametersState.DvdPreviewSize):
                Raise(nameof(PreviewSize));
                break;
            case nameof(DiscParametersState.DvdSamplesPerSector):
            case nameof(DiscParametersState.CdSamplesPerSector):
                // Only DVD and CD sources exist for this property, since Blu-ray never stores
                // samples per sector.
                Raise(nameof(SamplesPerSector));
                break;
        }
    }
}
