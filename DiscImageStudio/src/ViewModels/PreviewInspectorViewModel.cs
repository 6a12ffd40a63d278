/*
 * Presents one disc family's parameters from a shared DiscParametersState as a single set of
 * bindable properties, so one inspector view serves CD, DVD and Blu-ray. Each projected getter and
 * setter picks the Cd, Dvd or Bd field of the state by the current family, with CD as the fallback
 * arm and the starting family. SetFamily switches the projection and raises change notifications
 * for every family-dependent property. State_PropertyChanged forwards edits made on the state onto
 * the matching projected name.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using DiscImageStudio.Core;
using DiscImageStudio.Localization;

namespace DiscImageStudio.ViewModels;

public class PreviewInspectorViewModel : ObservableObject
{
    private readonly ShellViewModel _shell;
    private readonly DiscParametersState _state;
    /// <summary>
    /// Starts as CD, which matches the default arm of every switch below, so the projection is
    /// consistent before SetFamily is first called.
    /// </summary>
    private OpticalDiscFamily _family = OpticalDiscFamily.Cd;

    public PreviewInspectorViewModel(ShellViewModel shell, DiscParametersState state)
    {
        _shell = shell;
        _state = state;
        // Subscribing here lets edits made elsewhere on the shared state reach this view's
        // bindings through the forwarded names.
        _state.PropertyChanged += State_PropertyChanged;
    }

    public DiscParametersState State => _state;
    public bool IsCd => _family == OpticalDiscFamily.Cd;
    /// <summary>
    /// True for a CD unless the trimmed track path ends in .iso, compared case-insensitively. For
    /// example, " disc.ISO " gives .ISO and false, "track.wav" gives true, and an empty path has no
    /// extension and also gives true.
    /// </summary>
    public bool IsCdAudioArtifact =>
        IsCd && !Path.GetExtension(_state.CdTrackPath.Trim()).Equals(".iso", StringComparison.OrdinalIgnoreCase);
    public bool IsDvd => _family == OpticalDiscFamily.Dvd;
    public bool IsBluRay => _family == OpticalDiscFamily.BluRay;
    /// <summary>
    /// Blu-ray has no samples-per-sector value, so SamplesPerSector reads empty and ignores writes
    /// for it.
    /// </summary>
    public bool HasSamplesPerSector => !IsBluRay;

    internal void SetFamily(OpticalDiscFamily family)
    {
        // Returning early keeps a repeated call with the same family from raising a full round of
        // notifications.
        if (_family == family)
            return;
        _family = family;
        // Every property in ProjectedProperties reads a different field once the family changes,
        // so all of them must be re-raised for bindings to refresh.
        foreach (var property in ProjectedProperties)
            OnPropertyChanged(property);
    }

    /// <summary>
    /// These three build their text through L.T or the state's summary at read time, so they are
    /// re-raised to make bindings fetch the text again in the new language.
    /// </summary>
    internal void Relocalize()
    {
        OnPropertyChanged(nameof(ArtifactLabel));
        OnPropertyChanged(nameof(ArtifactHint));
        OnPropertyChanged(nameof(MeasuredPitchSummary));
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
    /// Returns the shell command for the active family, so one bound button runs the CD, DVD or
    /// Blu-ray browse command.
    /// </summary>
    public System.Windows.Input.ICommand BrowseArtifactCommand => _family switch
    {
        OpticalDiscFamily.Dvd => _shell.BrowseDvdIsoCommand,
        OpticalDiscFamily.BluRay => _shell.BrowseBluRayIsoCommand,
        _ => _shell.BrowseCdTrackCommand,
    };

    /// <summary>
    /// Writes go straight to the active family's field on the shared state, leaving the other
    /// families' paths as they were.
    /// </summary>
    public string ArtifactPath
    {
        get => _family switch
        {
            OpticalDiscFamily.Dvd => _state.DvdIsoPath,
            OpticalDiscFamily.BluRay => _state.BdIsoPath,
            _ => _state.CdTrackPath,
        };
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

    public ICommand EditGeometryCommand => _shell.EditProjectCommand;

    /// <summary>
    /// The radii, the three pitch terms, preview size and samples per sector all use this same
    /// routing, with values kept as the state's strings.
    /// </summary>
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

    public string MeasuredPitchLinear
    {
        get => _family switch
        {
            OpticalDiscFamily.Dvd => _state.DvdActualPitchLinear,
            OpticalDiscFamily.BluRay => _state.BdActualPitchLinear,
            _ => _state.CdActualPitchLinear,
        };
        set
        {
            if (_family == OpticalDiscFamily.Dvd) _state.DvdActualPitchLinear = value;
            else if (_family == OpticalDiscFamily.BluRay) _state.BdActualPitchLinear = value;
            else _state.CdActualPitchLinear = value;
        }
    }

    public string MeasuredPitchQuadratic
    {
        get => _family switch
        {
            OpticalDiscFamily.Dvd => _state.DvdActualPitchQuadratic,
            OpticalDiscFamily.BluRay => _state.BdActualPitchQuadratic,
            _ => _state.CdActualPitchQuadratic,
        };
        set
        {
            if (_family == OpticalDiscFamily.Dvd) _state.DvdActualPitchQuadratic = value;
            else if (_family == OpticalDiscFamily.BluRay) _state.BdActualPitchQuadratic = value;
            else _state.CdActualPitchQuadratic = value;
        }
    }

    public string MeasuredPitchCubic
    {
        get => _family switch
        {
            OpticalDiscFamily.Dvd => _state.DvdActualPitchCubic,
            OpticalDiscFamily.BluRay => _state.BdActualPitchCubic,
            _ => _state.CdActualPitchCubic,
        };
        set
        {
            if (_family == OpticalDiscFamily.Dvd) _state.DvdActualPitchCubic = value;
            else if (_family == OpticalDiscFamily.BluRay) _state.BdActualPitchCubic = value;
            else _state.CdActualPitchCubic = value;
        }
    }

    /// <summary>
    /// Has no single source field and is recomputed on every read, so State_PropertyChanged raises
    /// it for every state change.
    /// </summary>
    public string MeasuredPitchSummary => _state.GetPitchSummary(_family, true);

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
                case OpticalDiscFamily.BluRay: break;
                default: _state.CdSamplesPerSector = value; break;
            }
        }
    }

    /// <summary>
    /// Names of every property whose value depends on _family. A family-dependent property left out
    /// of this list would keep showing the previous family's value after SetFamily. State and
    /// EditGeometryCommand are not listed because they return the same object for every family.
    /// </summary>
    private static readonly string[] ProjectedProperties =
    [
        nameof(IsDvd), nameof(IsCd), nameof(IsCdAudioArtifact), nameof(IsBluRay), nameof(HasSamplesPerSector),
        nameof(ArtifactLabel), nameof(ArtifactHint), nameof(BrowseArtifactCommand), nameof(ArtifactPath),
        nameof(MeasuredInnerRadius), nameof(MeasuredOuterRadius),
        nameof(MeasuredPitchLinear), nameof(MeasuredPitchQuadratic), nameof(MeasuredPitchCubic),
        nameof(MeasuredPitchSummary), nameof(PreviewSize), nameof(SamplesPerSector),
    ];

    /// <summary>
    /// Maps each state field name onto the projected property that reads it. Changes to any
    /// family's field are forwarded even when another family is active. For example, a DvdIsoPath
    /// change while CD is shown raises ArtifactPath, and the binding simply re-reads the unchanged
    /// CD path.
    /// </summary>
    private void State_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        void Raise(string name) => OnPropertyChanged(name);
        // Raised first and for any property name, because the summary is computed from the state
        // and has no single field to match here.
        Raise(nameof(MeasuredPitchSummary));
        switch (e.PropertyName)
        {
            // A new CD path can flip IsCdAudioArtifact between audio track and ISO, so both are
            // raised.
            case nameof(DiscParametersState.CdTrackPath): Raise(nameof(IsCdAudioArtifact)); Raise(nameof(ArtifactPath)); break;
            case nameof(DiscParametersState.DvdIsoPath):
            case nameof(DiscParametersState.BdIsoPath): Raise(nameof(ArtifactPath)); break;
            case nameof(DiscParametersState.CdActualInnerRadius):
            case nameof(DiscParametersState.BdActualInnerRadius):
            case nameof(DiscParametersState.DvdActualInnerRadius): Raise(nameof(MeasuredInnerRadius)); break;
            case nameof(DiscParametersState.CdActualOuterRadius):
            case nameof(DiscParametersState.BdActualOuterRadius):
            case nameof(DiscParametersState.DvdActualOuterRadius): Raise(nameof(MeasuredOuterRadius)); break;
            case nameof(DiscParametersState.CdActualPitchLinear):
            case nameof(DiscParametersState.BdActualPitchLinear):
            case nameof(DiscParametersState.DvdActualPitchLinear): Raise(nameof(MeasuredPitchLinear)); break;
            case nameof(DiscParametersState.DvdActualPitchQuadratic):
            case nameof(DiscParametersState.CdActualPitchQuadratic):
            case nameof(DiscParametersState.BdActualPitchQuadratic): Raise(nameof(MeasuredPitchQuadratic)); break;
            case nameof(DiscParametersState.DvdActualPitchCubic):
            case nameof(DiscParametersState.CdActualPitchCubic):
            case nameof(DiscParametersState.BdActualPitchCubic): Raise(nameof(MeasuredPitchCubic)); break;
            case nameof(DiscParametersState.DvdActualPitchSummary): Raise(nameof(MeasuredPitchSummary)); break;
            case nameof(DiscParametersState.CdPreviewSize):
            case nameof(DiscParametersState.BdPreviewSize):
            case nameof(DiscParametersState.DvdPreviewSize): Raise(nameof(PreviewSize)); break;
            // There is no Blu-ray case, since SamplesPerSector has no Blu-ray field to change.
            case nameof(DiscParametersState.DvdSamplesPerSector):
            case nameof(DiscParametersState.CdSamplesPerSector): Raise(nameof(SamplesPerSector)); break;
        }
    }
}
