/*
 * Stores the parameters of one generated Blu-ray ISO in a JSON sidecar next to the ISO and reads
 * them back. FromPlan copies the plan's values and makes both paths absolute, normalizes the tone
 * and substitutes "BD_IMAGE" for a missing volume label. Save checks the record and then writes
 * indented camelCase JSON. TryLoad returns null when the sidecar is missing, unreadable, tagged
 * with another format, has zero sectors or fails the sector, radius and drawing checks.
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
    string DataDirectory,
    DateTimeOffset? UdfTimestamp,
    DateTimeOffset GeneratedUtc,
    bool FilesAtOuterRing = false)
{
    /// <summary>
    /// Every saved sidecar carries this tag, and TryLoad rejects any file whose "format" value
    /// differs.
    /// </summary>
    public const string FormatName = "bd-r-image-v1";
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true
    };

    [JsonPropertyName("format")]
    public string Format { get; init; } = FormatName;

    /// <summary>
    /// Derived from 2048-byte sectors and left out of the JSON. For example, 12219392 sectors give
    /// 25,025,314,816 bytes, and checked arithmetic throws rather than wrapping.
    /// </summary>
    [JsonIgnore]
    public long ContentLength => checked((long)TotalSectors * 2048L);

    public static BluRayIsoMetadata FromPlan(
        BluRayIsoPlan plan,
        string sourceImage,
        string outputIso,
        bool invertMapping,
        ToneProfile tone,
        DateTimeOffset generatedUtc)
        => new(
            Path.GetFullPath(sourceImage),
            Path.GetFullPath(outputIso),
            plan.ContentLength,
            plan.TotalSectors,
            plan.Disc.InnerRadiusMm,
            plan.Disc.OuterRadiusMm,
            invertMapping,
            tone.Normalized(),
            plan.DrawingStartSector,
            plan.DrawingEndSectorExclusive,
            plan.DrawingStartRadiusMm,
            plan.DrawingEndRadiusMm,
            plan.VolumeLabel ?? "BD_IMAGE",
            plan.DataDirectory,
            plan.UdfTimestamp,
            generatedUtc,
            plan.FilesAtOuterRing);

    /// <summary>
    /// The sidecar name is the whole ISO path with ".json" appended, so "disc.iso" becomes
    /// "disc.iso.json".
    /// </summary>
    public static string PathFor(string isoPath) => isoPath + ".json";

    public void Save(string isoPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(isoPath);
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
            var value = JsonSerializer.Deserialize<BluRayIsoMetadata>(File.ReadAllText(path), JsonOptions);
            // A record whose "format" is missing keeps the FormatName default, so only a present,
            // different value is rejected here.
            if (value is null || value.Format != FormatName || value.TotalSectors == 0)
                return null;
            value.Validate();
            return value;
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or NotSupportedException or InvalidDataException)
        {
            return null;
        }
    }

    private void Validate()
    {
        // The sector count must be nonzero, no more than 12219392 and a multiple of 32.
        if (TotalSectors == 0 || TotalSectors > 12219392u ||
            TotalSectors % 32u != 0)
            throw new InvalidDataException("BD sidecar sectors must be a 32-aligned single-layer size.");
        // Both radii must be finite and satisfy 0 < inner < outer ≤ 60 mm.
        if (!double.IsFinite(InnerRadiusMm) || !double.IsFinite(OuterRadiusMm) ||
            InnerRadiusMm <= 0 || OuterRadiusMm <= InnerRadiusMm || OuterRadiusMm > 60d)
            throw new InvalidDataException("BD sidecar radii are outside the supported data zone.");
        // The drawing range is half-open, must be nonempty and must end at or before the last
        // sector.
        if (DrawingStartSector >= DrawingEndSectorExclusive || DrawingEndSectorExclusive > TotalSectors)
            throw new InvalidDataException("BD sidecar drawing bounds are invalid.");
        Tone.Validate("tone");
    }
}
