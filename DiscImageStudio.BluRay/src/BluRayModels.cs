/*
 * Models Blu-ray (BD-R) disc geometry, named geometry presets and the inputs for one image build.
 * BluRayDiscParameters holds the sector count, layer count, radii, start angle and pitch
 * coefficients, and checks them in Validate. GetPhysicalSectorNumber runs that check before it
 * maps a data sector to its physical number. A preset carries an optional geometry; without one,
 * its sector count and parameters come from the layer count and default radii. BluRayImageRequest
 * bundles the source image, output path, parameters, tone profile and layout options.
 */
using System.Text.Json.Serialization;

namespace DiscImageStudio.BluRay;

/// <summary>
/// BD-R mastering geometry. Radii are in millimetres.
/// The physical mapping is <c>dataFrameNumber = sector + 1,048,576</c>.
/// </summary>
public sealed record BluRayDiscParameters
{
    /// <summary>BD-R user data sector size.</summary>
    public const int BytesPerSector = 2048;

    /// <summary>BD-R clusters are 32 data sectors long.</summary>
    public const int SectorsPerCluster = 32;

    /// <summary>UDF payload contributed by one physical cluster.</summary>
    public const int PayloadBytesPerCluster = BytesPerSector * SectorsPerCluster;

    /// <summary>Per-layer capacity in data sectors.</summary>
    public const uint SectorsPerLayer = 12_219_392;

    /// <summary>Physical sector number of data sector zero on layer zero.</summary>
    public const uint FirstLayer0PhysicalSector = 1_048_576;

    /// <summary>Approximate channel bits per recording cluster, useful for PSN/absolute-time crosschecks.</summary>
    public const int ChannelBitsPerPhysicalCluster = 958_272;
    public const int ChannelBitsPerRecordingUnit = 962_136;

    /// <summary>Nominal 1x BD-R channel bit length (74.50 nm).</summary>
    public const double ChannelBitLengthNm = 74.50;

    /// <summary>Nominal BD track pitch (0.32 µm) expressed in micrometres.</summary>
    public const double NominalTrackPitchMicrometers = 0.32;

    /// <summary>
    /// Every parameter is optional and matches the property initializers, so a call with no
    /// arguments gives one full 12,219,392-sector layer with radii from 24 to 58 mm. The parameter
    /// names match the properties, so named arguments and Deconstruct line up with them.
    /// </summary>
    public BluRayDiscParameters(
        uint TotalSectors = SectorsPerLayer,
        int LayerCount = 1,
        double InnerRadiusMm = 24.0,
        double OuterRadiusMm = 58.0,
        double StartAngleDegrees = 0.0,
        double PitchLinear = 0.0,
        double PitchQuadratic = 0.0,
        double PitchCubic = 0.0)
    {
        // The parameters shadow the properties of the same name, so each assignment needs the
        // explicit this.
        this.TotalSectors = TotalSectors;
        this.LayerCount = LayerCount;
        this.InnerRadiusMm = InnerRadiusMm;
        this.OuterRadiusMm = OuterRadiusMm;
        this.StartAngleDegrees = StartAngleDegrees;
        this.PitchLinear = PitchLinear;
        this.PitchQuadratic = PitchQuadratic;
        this.PitchCubic = PitchCubic;
    }

    /// <summary>
    /// Total number of 2048-byte data sectors across all layers. The current
    /// implementation writes layer zero only, permitting intentional partial
    /// layer-zero images below the 12,219,392-sector physical capacity.
    /// </summary>
    public uint TotalSectors { get; init; } = SectorsPerLayer;

    /// <summary>
    /// Validate accepts only 1 for LayerCount, although the type permits any int.
    /// </summary>
    public int LayerCount { get; init; } = 1;
    public double InnerRadiusMm { get; init; } = 24.0;
    public double OuterRadiusMm { get; init; } = 58.0;
    /// <summary>
    /// Any finite angle passes Validate, and it defaults to zero.
    /// </summary>
    public double StartAngleDegrees { get; init; }

    /// <summary>
    /// Pitch error coefficients; all zero means constant pitch.
    /// </summary>
    public double PitchLinear { get; init; }

    public double PitchQuadratic { get; init; }
    public double PitchCubic { get; init; }
    /// <summary>
    /// Derived values are left out of JSON. The sector count is widened to long before the
    /// multiply, so a full layer gives 12,219,392 × 2048 = 25,025,314,816 bytes without uint
    /// overflow.
    /// </summary>
    [JsonIgnore]
    public long ContentLength => unchecked((long)TotalSectors) * BytesPerSector;
    [JsonIgnore]
    public bool HasVariablePitch => PitchLinear != 0.0 || PitchQuadratic != 0.0 || PitchCubic != 0.0;

    /// <summary>
    /// Each rule throws ArgumentOutOfRangeException, and the checks run in order, so only the first
    /// broken rule is reported.
    /// </summary>
    public void Validate()
    {
        if (LayerCount is not 1)
            throw new ArgumentOutOfRangeException(nameof(LayerCount), "Only single-layer 25 GB BD-R is currently supported.");
        // For example, 32,000 sectors (1,000 clusters) passes, while 0 or 32,001 sectors fails.
        if (TotalSectors is 0 || TotalSectors % SectorsPerCluster is not 0 || TotalSectors > SectorsPerLayer)
            throw new ArgumentOutOfRangeException(nameof(TotalSectors), $"BD-R total sectors must be a positive multiple of {SectorsPerCluster}, no greater than {SectorsPerLayer}.");
        // The finiteness tests come first because every comparison with NaN is false, so a NaN
        // radius would otherwise slip past the range checks. Any radius fault is reported against
        // OuterRadiusMm.
        if (!double.IsFinite(InnerRadiusMm) || !double.IsFinite(OuterRadiusMm) || InnerRadiusMm <= 0 || OuterRadiusMm <= InnerRadiusMm || OuterRadiusMm > 60.0)
            throw new ArgumentOutOfRangeException(nameof(OuterRadiusMm), "BD-R radii must satisfy 0 < inner < outer <= 60 mm.");
        if (!double.IsFinite(StartAngleDegrees))
            throw new ArgumentOutOfRangeException(nameof(StartAngleDegrees));
        // Pitch coefficients are checked only when at least one is nonzero, using the shared DVD
        // geometry helper.
        if (HasVariablePitch)
            DiscImageStudio.Core.DvdTrackGeometry.ValidatePitchCoefficients(PitchLinear, PitchQuadratic, PitchCubic);
    }

    /// <summary>
    /// Validates the whole geometry on every call, then adds a fixed offset. Sector 0 maps to
    /// 1,048,576, and the last sector of a full layer, 12,219,391, maps to 13,267,967.
    /// </summary>
    public uint GetPhysicalSectorNumber(uint sector)
    {
        Validate();
        if (sector >= TotalSectors)
            throw new ArgumentOutOfRangeException(nameof(sector));
        return FirstLayer0PhysicalSector + sector;
    }

    public void Deconstruct(
        out uint TotalSectors,
        out int LayerCount,
        out double InnerRadiusMm,
        out double OuterRadiusMm,
        out double StartAngleDegrees,
        out double PitchLinear,
        out double PitchQuadratic,
        out double PitchCubic)
    {
        TotalSectors = this.TotalSectors;
        LayerCount = this.LayerCount;
        InnerRadiusMm = this.InnerRadiusMm;
        OuterRadiusMm = this.OuterRadiusMm;
        StartAngleDegrees = this.StartAngleDegrees;
        PitchLinear = this.PitchLinear;
        PitchQuadratic = this.PitchQuadratic;
        PitchCubic = this.PitchCubic;
    }
}

/// <summary>Named BD-R geometry preset.</summary>
public sealed record BluRayDiscPreset(
    string Id,
    string DisplayName,
    int LayerCount,
    BluRayDiscParameters? Geometry = null,
    bool InvertMapping = false,
    bool IsCustom = false,
    string? Contributor = null)
{
    /// <summary>
    /// A placeholder for unsaved manual settings. It has no geometry, so its sector count falls
    /// back to one full layer.
    /// </summary>
    [JsonIgnore]
    public static BluRayDiscPreset Manual { get; } = new(
        Id: "__manual__",
        DisplayName: "自定义参数（未保存）",
        LayerCount: 1,
        InvertMapping: false,
        IsCustom: true);

    /// <summary>
    /// The first entry has no geometry and so uses the defaults. The others override only the two
    /// radii.
    /// </summary>
    [JsonIgnore]
    public static IReadOnlyList<BluRayDiscPreset> BuiltIn { get; } =
    [
        new("bd-r-sl-25gb", "BD-R 单层 25 GB", LayerCount: 1),

        new("bd-r-ritek-10x", "铼德 BD-R 10x", LayerCount: 1,
            Geometry: new BluRayDiscParameters(
                InnerRadiusMm: 23.98822105616562, OuterRadiusMm: 58.023234731100764)),

        new("bd-r-ritek-12x", "铼德 BD-R 12x", LayerCount: 1,
            Geometry: new BluRayDiscParameters(
                InnerRadiusMm: 23.98795, OuterRadiusMm: 58.02236),
            Contributor: "ChartTester"),

        new("bd-r-verbatim-64099", "Verbatim BD-R (64099)", LayerCount: 1,
            Geometry: new BluRayDiscParameters(
                InnerRadiusMm: 23.987042157339335, OuterRadiusMm: 57.987960341783236)),

        new("bd-r-verbatim-64293", "Verbatim BD-R (64293)", LayerCount: 1,
            Geometry: new BluRayDiscParameters(
                InnerRadiusMm: 23.987042157339335, OuterRadiusMm: 57.987960341783236),
            Contributor: "DiscSampler"),
    ];

    /// <summary>
    /// Uses the geometry's count when one is present. Otherwise it uses 12,219,392 per layer, so
    /// two layers give 24,438,784. The checked context throws OverflowException for a negative or
    /// oversized layer count.
    /// </summary>
    [JsonIgnore]
    public uint TotalSectors => Geometry?.TotalSectors ?? checked(BluRayDiscParameters.SectorsPerLayer * (uint)LayerCount);
    [JsonIgnore]
    public long ContentLength => TotalSectors * (long)BluRayDiscParameters.BytesPerSector;
    /// <summary>
    /// True only for a preset that has its own geometry, is not marked custom, and whose id matches
    /// no built-in id, ignoring case. Manual is therefore never a user preset.
    /// </summary>
    [JsonIgnore]
    public bool IsUserPreset => Geometry is not null && !IsCustom && BuiltIn.All(p => !p.Id.Equals(Id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Returns the stored geometry instance itself when there is one. Otherwise it builds
    /// parameters with the derived sector count and 24–58 mm radii, and neither path calls
    /// Validate.
    /// </summary>
    public BluRayDiscParameters CreateParameters() => Geometry ?? new BluRayDiscParameters(TotalSectors, LayerCount, 24.0, 58.0);

    /// <summary>
    /// Searches only the built-in list, ignoring case, so user presets are never found here. An
    /// unknown id throws ArgumentException.
    /// </summary>
    public static BluRayDiscPreset Find(string id) =>
        BuiltIn.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"Unknown BD-R preset '{id}'.", nameof(id));
}

/// <summary>
/// InvertMapping and FilesAtOuterRing are options of the request itself, separate from any preset's
/// InvertMapping flag.
/// </summary>
public sealed record BluRayImageRequest(
    string SourceImage,
    string OutputPath,
    BluRayDiscParameters Parameters,
    DiscImageStudio.Core.ToneProfile Tone,
    bool InvertMapping = false,
    string? DataDirectory = null,
    string VolumeLabel = "BD_IMAGE",
    bool FilesAtOuterRing = false);
