/*
 * Describes a generated Blu-ray ISO in a JSON sidecar stored next to it, and reads that sidecar
 * back. FromPlan copies the geometry, drawing range, label and pitch terms out of a BluRayIsoPlan.
 * Save validates the record and writes it. TryLoad reads, checks and validates it again, and turns
 * bad input into null rather than an exception. Validate is shared by both paths, so an invalid
 * record is neither written nor returned.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DiscImageStudio.Core;

namespace DiscImageStudio.BluRay;

public sealed record BluRayIsoMetadata(
    string SourceImage,
    string OutputIso,
    long IsoBytes,
    uint TotalSectors,
    double InnerRadiusMm,
    double OuterRadiusMm,
    bool InvertMapping,
    ToneProfile Tone,
    uint DrawingStartSector,
    uint DrawingEndSectorExclusive,
    double DrawingStartRadiusMm,
    double DrawingEndRadiusMm,
    string VolumeLabel,
    string? DataDirectory,
    DateTimeOffset? UdfTimestamp,
    DateTimeOffset GeneratedUtc,
    bool FilesAtOuterRing = false,
    double PitchLinear = 0.0,
    double PitchQuadratic = 0.0,
    double PitchCubic = 0.0)
{
    /// <summary>
    /// Written as the "format" property; TryLoad rejects any sidecar whose value differs.
    /// </summary>
    public const string FormatName = "bd-r-image-v1";

    private const uint MaximumSingleLayerSectors = BluRayDiscParameters.SectorsPerLayer;
    private const double MaximumDataRadiusMm = 60.0;

    /// <summary>
    /// Output uses camelCase names, while input also accepts other casing and trailing commas, so
    /// hand-edited sidecars still parse.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    [JsonPropertyName("format")]
    public string Format { get; init; } = FormatName;

    /// <summary>
    /// Derived from TotalSectors, so it is left out of the JSON and cannot disagree with the stored
    /// sector count.
    /// </summary>
    [JsonIgnore]
    public long ContentLength => (long)TotalSectors * BluRayDiscParameters.BytesPerSector;

    /// <summary>
    /// Source and output paths are stored as absolute paths, the tone is normalized, and a plan
    /// without a label gets "BD_IMAGE".
    /// </summary>
    public static BluRayIsoMetadata FromPlan(
        BluRayIsoPlan plan, string sourceImage, string outputIso, bool invertMapping,
        ToneProfile tone, DateTimeOffset generatedUtc) =>
        new(Path.GetFullPath(sourceImage), Path.GetFullPath(outputIso), plan.ContentLength,
            plan.TotalSectors, plan.Disc.InnerRadiusMm, plan.Disc.OuterRadiusMm, invertMapping, tone.Normalized(),
            plan.DrawingStartSector, plan.DrawingEndSectorExclusive, plan.DrawingStartRadiusMm,
            plan.DrawingEndRadiusMm, plan.VolumeLabel ?? "BD_IMAGE", plan.DataDirectory,
            plan.UdfTimestamp, generatedUtc, plan.FilesAtOuterRing,
            plan.Disc.PitchLinear, plan.Disc.PitchQuadratic, plan.Disc.PitchCubic);

    /// <summary>
    /// The sidecar sits beside the ISO with .json appended, e.g. "disc.iso" becomes
    /// "disc.iso.json".
    /// </summary>
    public static string PathFor(string isoPath) => isoPath + ".json";

    public void Save(string isoPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(isoPath);
        // Validating first means a failing record throws InvalidDataException before anything is
        // written.
        Validate();
        File.WriteAllText(PathFor(Path.GetFullPath(isoPath)), JsonSerializer.Serialize(this, JsonOptions) + Environment.NewLine);
    }

    public static BluRayIsoMetadata? TryLoad(string isoPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(isoPath);
        var path = PathFor(isoPath);
        if (!File.Exists(path))
            return null;
        try
        {
            var parsed = JsonSerializer.Deserialize<BluRayIsoMetadata>(File.ReadAllText(path), JsonOptions);
            // Catches a JSON null literal, a sidecar of some other format and an empty sector
            // count before the fuller checks run.
            if (parsed is null || parsed.Format != FormatName || parsed.TotalSectors == 0)
                return null;
            // Validate throws InvalidDataException on failure, and the filter below turns that
            // into null; exceptions outside that list still propagate.
            parsed.Validate();
            return parsed;
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException or NotSupportedException or InvalidDataException)
        {
            return null;
        }
    }

    private void Validate()
    {
        // The sector count must be nonzero, fit in one layer and be a whole number of clusters.
        if (TotalSectors == 0 || TotalSectors > MaximumSingleLayerSectors || TotalSectors % BluRayDiscParameters.SectorsPerCluster != 0)
            throw new InvalidDataException("BD sidecar sectors must be a 32-aligned single-layer size.");
        // IsFinite is needed because NaN fails every comparison and would otherwise slip past the
        // range checks; the outer radius is capped at 60 mm.
        if (!double.IsFinite(InnerRadiusMm) || !double.IsFinite(OuterRadiusMm) ||
            InnerRadiusMm <= 0.0 || OuterRadiusMm <= InnerRadiusMm || OuterRadiusMm > MaximumDataRadiusMm)
            throw new InvalidDataException("BD sidecar radii are outside the supported data zone.");
        // The drawing range must be nonempty and end at or before the last sector.
        if (DrawingStartSector >= DrawingEndSectorExclusive || DrawingEndSectorExclusive > TotalSectors)
            throw new InvalidDataException("BD sidecar drawing bounds are invalid.");
        // The tone and pitch checks throw ArgumentException, which is rewrapped so the filter in
        // TryLoad catches it.
        try { Tone.Validate("tone"); }
        catch (ArgumentException ex) { throw new InvalidDataException("BD sidecar tone is invalid.", ex); }
        try { DvdTrackGeometry.ValidatePitchCoefficients(PitchLinear, PitchQuadratic, PitchCubic); }
        catch (ArgumentException ex) { throw new InvalidDataException("BD sidecar pitch coefficients are invalid.", ex); }
    }
}
