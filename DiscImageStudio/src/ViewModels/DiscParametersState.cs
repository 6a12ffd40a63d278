using System.Globalization;
using System.IO;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using DiscImageStudio.BluRay;
using DiscImageStudio.Cd;
using DiscImageStudio.Core;
using DiscImageStudio.Dvd;
using DiscImageStudio.Localization;
using DiscImageStudio.Services;

namespace DiscImageStudio.ViewModels;

/// <summary>
/// The app's flat, editable disc parameters, shared by every page. Geometry is kept as the text
/// the user types (invariant culture); <see cref="ProjectSession"/> maps it to and from a project.
/// The geometry defaults are the blank-project values of the project dialog.
/// </summary>
public partial class DiscParametersState : ObservableObject
{
    // ---------------- DVD geometry ----------------

    [ObservableProperty]
    private string _dvdInnerRadius = "24.0";

    [ObservableProperty]
    private string _dvdOuterRadius = "58.0";

    [ObservableProperty]
    private string _dvdTotalSectors = "2295104";

    [ObservableProperty]
    private string _dvdPitchLinear = "0";

    [ObservableProperty]
    private string _dvdPitchQuadratic = "0";

    [ObservableProperty]
    private string _dvdPitchCubic = "0";

    [ObservableProperty]
    private string _dvdActualInnerRadius = "24.0";

    [ObservableProperty]
    private string _dvdActualOuterRadius = "58.0";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DvdActualPitchSummary))]
    private string _dvdActualPitchLinear = "0";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DvdActualPitchSummary))]
    private string _dvdActualPitchQuadratic = "0";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DvdActualPitchSummary))]
    private string _dvdActualPitchCubic = "0";

    // ---------------- Blu-ray geometry ----------------

    [ObservableProperty]
    private string _bdInnerRadius = "24.0";

    [ObservableProperty]
    private string _bdOuterRadius = "58.0";

    [ObservableProperty]
    private string _bdTotalSectors = "12219392";

    [ObservableProperty]
    private string _bdPitchLinear = "0";

    [ObservableProperty]
    private string _bdPitchQuadratic = "0";

    [ObservableProperty]
    private string _bdPitchCubic = "0";

    [ObservableProperty]
    private string _bdActualInnerRadius = "24.0";

    [ObservableProperty]
    private string _bdActualOuterRadius = "58.0";

    [ObservableProperty]
    private string _bdActualPitchLinear = "0";

    [ObservableProperty]
    private string _bdActualPitchQuadratic = "0";

    [ObservableProperty]
    private string _bdActualPitchCubic = "0";

    // ---------------- CD geometry ----------------

    [ObservableProperty]
    private string _cdInnerRadius = "24.5";

    [ObservableProperty]
    private string _cdOuterRadius = "56.8";

    [ObservableProperty]
    private string _cdSectors = "359849";

    [ObservableProperty]
    private string _cdPitchLinear = "0";

    [ObservableProperty]
    private string _cdPitchQuadratic = "0";

    [ObservableProperty]
    private string _cdPitchCubic = "0";

    [ObservableProperty]
    private string _cdActualInnerRadius = "24.5";

    [ObservableProperty]
    private string _cdActualOuterRadius = "56.8";

    [ObservableProperty]
    private string _cdActualPitchLinear = "0";

    [ObservableProperty]
    private string _cdActualPitchQuadratic = "0";

    [ObservableProperty]
    private string _cdActualPitchCubic = "0";

    // ---------------- Outputs ----------------

    [ObservableProperty]
    private string _dvdOutputPath = string.Empty;

    [ObservableProperty]
    private string _bdOutputPath = string.Empty;

    [ObservableProperty]
    private string _cdOutputPath = string.Empty;

    [ObservableProperty]
    private string? _dvdDataDirectory;

    [ObservableProperty]
    private string? _bdDataDirectory;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCdFiles))]
    private string? _cdDataDirectory;

    [ObservableProperty]
    private string _dvdVolumeLabel = "DVD_IMAGE";

    [ObservableProperty]
    private string _bdVolumeLabel = "BD_IMAGE";

    [ObservableProperty]
    private string _cdVolumeLabel = "CD_IMAGE";

    [ObservableProperty]
    private bool _dvdFilesAtOuterRing;

    [ObservableProperty]
    private bool _bdFilesAtOuterRing;

    [ObservableProperty]
    private bool _cdFilesAtOuterRing;

    [ObservableProperty]
    private bool _cdWriteCue;

    [ObservableProperty]
    private bool _cdInterleave;

    // The source picture for generation, per family.
    [ObservableProperty]
    private string _dvdImagePath = string.Empty;

    [ObservableProperty]
    private string _bdImagePath = string.Empty;

    [ObservableProperty]
    private string _cdImagePath = string.Empty;

    // ---------------- Blu-ray specifics ----------------

    [ObservableProperty]
    private bool _bdInvertMapping;

    [ObservableProperty]
    private string _bdDrawingStartSector = "0";

    [ObservableProperty]
    private string _bdDrawingEndSectorExclusive = "0";

    // ---------------- Preview inputs ----------------

    [ObservableProperty]
    private string _dvdIsoPath = string.Empty;

    [ObservableProperty]
    private string _bdIsoPath = string.Empty;

    [ObservableProperty]
    private string _cdTrackPath = string.Empty;

    [ObservableProperty]
    private string _dvdPreviewSize = "2048";

    [ObservableProperty]
    private string _bdPreviewSize = "2048";

    [ObservableProperty]
    private string _cdPreviewSize = "2048";

    [ObservableProperty]
    private string _dvdSamplesPerSector = "1";

    [ObservableProperty]
    private string _cdSamplesPerSector = "1";

    // ---------------- Tone ----------------

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Tone))]
    private double _toneDitherStrength = ToneProfile.Photo.DitherStrength;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Tone))]
    private int _toneLevels = ToneProfile.Photo.Levels;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Tone))]
    private double _toneBrightness = ToneProfile.Photo.Brightness;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Tone))]
    private bool _toneSrgbLinearization = ToneProfile.Photo.SrgbLinearization;

    /// <summary>The tone fields as a profile; not normalized, callers normalize as they need.</summary>
    public ToneProfile Tone => new(ToneDitherStrength, ToneLevels, ToneBrightness, ToneSrgbLinearization);

    /// <summary>True when the CD has data files, so its output is an ISO rather than an audio track.</summary>
    public bool HasCdFiles => !string.IsNullOrWhiteSpace(CdDataDirectory);

    /// <summary>
    /// Makes the CD output match <see cref="HasCdFiles"/>: with files it is an ISO, which has no
    /// cue sheet and no CD-DA interleave; without files an ".iso" name becomes a ".wav" track.
    /// A blank path stays blank.
    /// </summary>
    public void NormalizeCdOutputFormat()
    {
        string path = CdOutputPath.Trim();
        bool isIso = Path.GetExtension(path).Equals(".iso", StringComparison.OrdinalIgnoreCase);
        if (HasCdFiles)
        {
            CdWriteCue = false;
            CdInterleave = false;
            if (path.Length > 0 && !isIso)
                CdOutputPath = Path.ChangeExtension(path, ".iso");
        }
        else if (isIso)
        {
            CdOutputPath = Path.ChangeExtension(path, ".wav");
        }
    }

    public string DvdActualPitchSummary => GetPitchSummary(OpticalDiscFamily.Dvd, actual: true);

    /// <summary>
    /// The three relative pitch terms of a family, nominal or measured, for display. All zero reads
    /// as constant pitch; text that does not parse is shown as typed.
    /// </summary>
    public string GetPitchSummary(OpticalDiscFamily family, bool actual)
    {
        (string linear, string quadratic, string cubic) = (family, actual) switch
        {
            (OpticalDiscFamily.Dvd, true) => (DvdActualPitchLinear, DvdActualPitchQuadratic, DvdActualPitchCubic),
            (OpticalDiscFamily.Dvd, false) => (DvdPitchLinear, DvdPitchQuadratic, DvdPitchCubic),
            (OpticalDiscFamily.BluRay, true) => (BdActualPitchLinear, BdActualPitchQuadratic, BdActualPitchCubic),
            (OpticalDiscFamily.BluRay, false) => (BdPitchLinear, BdPitchQuadratic, BdPitchCubic),
            (_, true) => (CdActualPitchLinear, CdActualPitchQuadratic, CdActualPitchCubic),
            _ => (CdPitchLinear, CdPitchQuadratic, CdPitchCubic),
        };
        string[] terms = [SummaryNumber(linear), SummaryNumber(quadratic), SummaryNumber(cubic)];
        if (terms.All(term => term == "0"))
            return L.T("道间距恒定");
        return L.F($"相对一次项 {terms[0]} · 相对二次项 {terms[1]} · 相对三次项 {terms[2]}");
    }

    private static string SummaryNumber(string text)
        => double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && double.IsFinite(value)
            ? ParameterNumberText.ForSummary(value)
            : text.Trim();

    // ---------------- Presets ----------------

    private static readonly JsonSerializerOptions PresetJsonOptions = new() { WriteIndented = true };

    /// <summary>User presets are kept beside the settings.</summary>
    private readonly string _userPresetsPath = Path.Combine(AppSettingsStore.DataDirectory, "presets.json");

    /// <summary>
    /// A missing or unreadable preset file leaves only the built-in presets at start; adding or
    /// removing a preset reads the file again and refuses to overwrite one it cannot read.
    /// </summary>
    public DiscParametersState()
    {
        UserPresetFile file;
        try
        {
            file = ReadUserPresets();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            file = new UserPresetFile();
        }
        ShowPresets(file);
    }

    /// <summary>The sources name no built-in CD preset: user presets only.</summary>
    public IReadOnlyList<CdDiscPreset> CdPresets { get; private set; } = [];

    /// <summary>The sources name no built-in DVD preset: user presets only.</summary>
    public IReadOnlyList<DvdDiscPreset> DvdPresets { get; private set; } = [];

    /// <summary>The built-in BD-R presets followed by the user presets.</summary>
    public IReadOnlyList<BluRayDiscPreset> BluRayPresets { get; private set; } = BluRayDiscPreset.BuiltIn;

    /// <summary>
    /// Saves the geometry as a user preset of the family (id "user-…") and returns its name.
    /// Invalid values throw ArgumentException or OverflowException; a preset file that does not
    /// parse throws InvalidDataException, and one that cannot be read or written
    /// InvalidOperationException.
    /// </summary>
    public string AddUserPreset(OpticalDiscFamily family, string name, double innerMm, double outerMm, long sectors,
        double pitchLinear, double pitchQuadratic, double pitchCubic, bool invertMapping)
    {
        string displayName = name.Trim();
        if (displayName.Length == 0)
            throw new ArgumentException(L.T("请填写预设名称。"));
        DvdTrackGeometry.ValidatePitchCoefficients(pitchLinear, pitchQuadratic, pitchCubic);
        string id = "user-" + Guid.NewGuid().ToString("N");

        UserPresetFile file;
        try
        {
            file = ReadUserPresets();
            switch (family)
            {
                case OpticalDiscFamily.Dvd:
                    file.Dvd.Add(new DvdDiscPreset(id, displayName, string.Empty, checked((uint)sectors), innerMm, outerMm,
                        PitchLinear: pitchLinear, PitchQuadratic: pitchQuadratic, PitchCubic: pitchCubic));
                    break;
                case OpticalDiscFamily.BluRay:
                    var geometry = new BluRayDiscParameters(checked((uint)sectors), 1, innerMm, outerMm, 0.0,
                        pitchLinear, pitchQuadratic, pitchCubic);
                    geometry.Validate();
                    file.BluRay.Add(new BluRayDiscPreset(id, displayName, 1, geometry, invertMapping));
                    break;
                default:
                    file.Cd.Add(new CdDiscPreset(id, displayName, string.Empty, sectors, innerMm, outerMm,
                        PitchLinear: pitchLinear, PitchQuadratic: pitchQuadratic, PitchCubic: pitchCubic));
                    break;
            }

            WriteUserPresets(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The dialog reports InvalidOperationException; a raw I/O error would escape it.
            throw new InvalidOperationException(ex.Message, ex);
        }
        ShowPresets(file);
        return displayName;
    }

    /// <summary>
    /// Removes a user preset of any family and returns its name. An unknown id throws
    /// InvalidOperationException; file errors pass through as IOException,
    /// UnauthorizedAccessException or InvalidDataException.
    /// </summary>
    public string RemoveUserPreset(string presetId)
    {
        UserPresetFile file = ReadUserPresets();
        string? removed = file.Cd.Find(p => p.Id == presetId)?.DisplayName
            ?? file.Dvd.Find(p => p.Id == presetId)?.DisplayName
            ?? file.BluRay.Find(p => p.Id == presetId)?.DisplayName
            ?? throw new InvalidOperationException(L.F($"找不到预设：{presetId}"));
        file.Cd.RemoveAll(p => p.Id == presetId);
        file.Dvd.RemoveAll(p => p.Id == presetId);
        file.BluRay.RemoveAll(p => p.Id == presetId);
        WriteUserPresets(file);
        ShowPresets(file);
        return removed;
    }

    private void ShowPresets(UserPresetFile file)
    {
        // User presets come first, newest first, so Home's few tiles per family show the latest.
        CdPresets = Enumerable.Reverse(file.Cd).ToArray();
        DvdPresets = Enumerable.Reverse(file.Dvd).ToArray();
        BluRayPresets = [.. Enumerable.Reverse(file.BluRay), .. BluRayDiscPreset.BuiltIn];
        OnPropertyChanged(nameof(CdPresets));
        OnPropertyChanged(nameof(DvdPresets));
        OnPropertyChanged(nameof(BluRayPresets));
    }

    /// <summary>A missing file is empty; JSON that does not parse throws InvalidDataException.</summary>
    private UserPresetFile ReadUserPresets()
    {
        if (!File.Exists(_userPresetsPath))
            return new UserPresetFile();
        try
        {
            return JsonSerializer.Deserialize<UserPresetFile>(File.ReadAllText(_userPresetsPath), PresetJsonOptions)
                ?? new UserPresetFile();
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException(L.F($"预设文件无法读取：{_userPresetsPath}"), ex);
        }
    }

    /// <summary>Written beside the old file and moved over it, so a failed write keeps the old presets.</summary>
    private void WriteUserPresets(UserPresetFile file)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_userPresetsPath)!);
        string temporary = _userPresetsPath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(file, PresetJsonOptions));
        File.Move(temporary, _userPresetsPath, overwrite: true);
    }

    private sealed class UserPresetFile
    {
        public List<CdDiscPreset> Cd { get; set; } = [];
        public List<DvdDiscPreset> Dvd { get; set; } = [];
        public List<BluRayDiscPreset> BluRay { get; set; } = [];
    }
}
