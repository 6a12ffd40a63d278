using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DiscImageStudio.Core;

/// <summary>
/// A Disc Image Studio project (<c>.discproj</c>). Extends the calibration-side
/// <see cref="ScannerLearningState.CdTrackPlacement"/> concept by carrying the FULL stack of
/// output layers + imported source images + inner-area layout, not just the placement.
/// </summary>
/// <remarks>
/// <para><b>Schema versioning</b>: <see cref="SchemaVersion"/> makes the wire format forward-compatible
/// — readers refuse a schema they don't recognise rather than silently produce a broken image. Bump
/// it whenever a field's meaning changes.</para>
/// <para><b>Per-source image processing</b> is NOT stored on the document: it lives in the Image Lab
/// session referenced by <see cref="CalibrationSessionPath"/>, so projects compose cleanly with
/// calibration sessions.</para>
/// <para><b>Thumbnail</b>: optional base64-encoded PNG, usable as a preview before the compose
/// pipeline runs.</para>
/// </remarks>
public sealed record ProjectDocument(
    int SchemaVersion,
    string Name,
    string DiscFamily,
    ProjectGeometry Geometry,
    IReadOnlyList<ProjectLayer> Layers,
    ProjectOutputs Outputs,
    string? CalibrationSessionPath,
    string? ThumbnailPngBase64,
    DateTimeOffset CreatedUtc,
    DateTimeOffset ModifiedUtc,
    ToneProfile? Tone = null,
    ProjectBluRaySettings? BluRay = null)
{
    public const string CdFamily = "cd";
    public const string DvdFamily = "dvd";
    public const string BluRayFamily = "bd";
    public const int BluRaySectorsPerCluster = 32;
    /// <summary>
    /// 12,219,392 is a multiple of 32 (381,856 clusters), so a volume exactly at this cap also
    /// passes the cluster check.
    /// </summary>
    public const long BluRaySectorsPerLayer = 12_219_392L;
    public const int ThumbnailDecodeSize = 256;
    /// <summary>
    /// This is the only key Validate accepts in ExtensionData.
    /// </summary>
    public const string LegacyImageProcessingKey = "imageProcessing";

    /// <summary>
    /// Unknown or null families fall back to Cd. Validate rejects them through
    /// IsKnownFamily, so the fallback only shows on documents that were never validated.
    /// </summary>
    [JsonIgnore]
    public OpticalDiscFamily Family => DiscFamily?.ToLowerInvariant() switch
    {
        DvdFamily => OpticalDiscFamily.Dvd,
        BluRayFamily => OpticalDiscFamily.BluRay,
        _ => OpticalDiscFamily.Cd,
    };

    [JsonIgnore]
    public bool IsCd => Family == OpticalDiscFamily.Cd;
    [JsonIgnore]
    public bool IsDvd => Family == OpticalDiscFamily.Dvd;
    [JsonIgnore]
    public bool IsBluRay => Family == OpticalDiscFamily.BluRay;
    [JsonIgnore]
    public string FamilyLabel => Family switch
    {
        OpticalDiscFamily.Dvd => "DVD",
        OpticalDiscFamily.BluRay => "BD",
        _ => "CD",
    };

    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }
}

/// <summary>
/// Read / write helper for <c>.discproj</c>. Mirrors <see cref="CalibrationSessionJsonStore"/>'s
/// tolerant-deserialise + explicit-validate pattern: the deserialiser is permissive (case-insensitive
/// property names, trailing commas) but the validator is strict, so a malformed project surfaces a
/// Chinese <see cref="System.IO.InvalidDataException"/> instead of a downstream null-reference later.
/// </summary>
public static class ProjectJsonStore
{
    public const int CurrentSchemaVersion = 2;
    private const int LegacySchemaVersion = 1;
    public const string FileExtension = ".discproj";
    public const string FileFilter = "Disc Image Studio 工程|*.discproj";
    private const int MaxThumbnailBase64Chars = 524_288;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        // "name", "discFamily", etc. — camelCase property names so the on-disk JSON is idiomatic.
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        // Don't encode non-ASCII characters as \uXXXX, so a Chinese project name stays readable.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        // Strict at the ROOT object (typo'd top-level property → diagnosable InvalidDataException);
        // nested extension containers use [JsonExtensionData].
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        // The file is meant to be human-editable, so prettify on write.
        WriteIndented = true,
    };

    /// <summary>Default project directory: <c>%USERPROFILE%\Documents\DiscImageStudio Projects</c>.</summary>
    public static string GetDefaultProjectsDirectory()
    {
        // GetFolderPath returns an empty string when the Documents folder is unavailable, and the
        // combined result is then a relative path.
        var docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        return Path.Combine(docs, "DiscImageStudio Projects");
    }

    public static ProjectDocument Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var stream = File.OpenRead(path);
        // Only the file name, not the full path, appears in error messages.
        return Deserialize(stream, Path.GetFileName(path));
    }

    public static void Save(string path, ProjectDocument document)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(document);
        // Validating first means a rejected document never creates the directory or a temporary
        // file.
        Validate(document);
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath);
        // GetDirectoryName yields null for a root path, which leaves no directory to hold the
        // temporary file.
        if (string.IsNullOrEmpty(directory))
        {
            throw DiagnosticMessage.Argument($"工程路径必须包含目录。", nameof(path));
        }
        Directory.CreateDirectory(directory);
        // Every save writes the current schema and sets ExtensionData to null whenever it has
        // entries, so a legacy file's "imageProcessing" entry does not survive a save. An empty or
        // null dictionary is kept as is.
        var saveDocument = document with
        {
            SchemaVersion = CurrentSchemaVersion,
            ExtensionData = document.ExtensionData is { Count: > 0 } ? null : document.ExtensionData,
        };
        // Atomic replace via .tmp + Move(overwrite), so a crashed Save can't leave a torn
        // half-written file on disk.
        var tmpPath = Path.Combine(directory, $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew fails rather than overwrite if the randomly named temporary file already
            // exists.
            using (var stream = new FileStream(tmpPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(stream, saveDocument, JsonOptions);
                // Flush through to disk before the rename makes the new file visible.
                stream.Flush(flushToDisk: true);
            }
            File.Move(tmpPath, fullPath, overwrite: true);
        }
        finally
        {
            // This runs after a failed serialize or move. After a successful Move the temporary
            // path no longer exists, so nothing is deleted.
            if (File.Exists(tmpPath))
            {
                File.Delete(tmpPath);
            }
        }
    }

    /// <summary>
    /// Structural + semantic validation. Public so the GUI can run the same check on an in-memory
    /// document and surface a consistent Chinese message.
    /// </summary>
    public static void Validate(ProjectDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        // Both the legacy schema 1 and the current schema 2 are accepted. Load upgrades 1 to 2 in
        // memory.
        if (document.SchemaVersion is not (LegacySchemaVersion or CurrentSchemaVersion))
        {
            throw DiagnosticMessage.InvalidData(
                $"不支持 schemaVersion={document.SchemaVersion}；当前支持 {LegacySchemaVersion} 与 {CurrentSchemaVersion}。");
        }
        // Schema 1 may not declare Blu-ray, either through the family or through a bluRay block.
        if (document.SchemaVersion == LegacySchemaVersion && (document.IsBluRay || document.BluRay is not null))
        {
            throw DiagnosticMessage.InvalidData($"schemaVersion 1 只包含 CD/DVD 工程，不能声明蓝光字段。");
        }
        // A bluRay block on a CD or DVD project is rejected, not ignored.
        if (!document.IsBluRay && document.BluRay is not null)
        {
            throw DiagnosticMessage.InvalidData($"bluRay 设置只用于蓝光工程。");
        }
        if (string.IsNullOrWhiteSpace(document.Name))
        {
            throw DiagnosticMessage.InvalidData($"工程名不能为空。");
        }
        if (!IsKnownFamily(document.DiscFamily))
        {
            throw DiagnosticMessage.InvalidData(
                $"discFamily '{document.DiscFamily}' 无效；仅支持 '{ProjectDocument.CdFamily}'、'{ProjectDocument.DvdFamily}' 与 '{ProjectDocument.BluRayFamily}'。");
        }
        // Geometry and outputs are null-checked here because the per-section validators below
        // dereference them without checking.
        if (document.Geometry is null)
        {
            throw DiagnosticMessage.InvalidData($"geometry 不能为空。");
        }
        if (document.Outputs is null)
        {
            throw DiagnosticMessage.InvalidData($"outputs 不能为空。");
        }
        ValidateExtensionData(document);
        ValidateGeometry(document);
        ValidateLayers(document);
        ValidateOutputs(document);
        ValidateTone(document);
        ValidateThumbnail(document.ThumbnailPngBase64);
    }

    /// <summary>Validate the optional project-global tone — see
    /// <see cref="ToneProfile.Validate"/> for the field ranges.</summary>
    private static void ValidateTone(ProjectDocument document)
    {
        if (document.Tone is not { } tone)
        {
            return;
        }
        try
        {
            // Only ArgumentOutOfRangeException is turned into InvalidDataException. Any other
            // exception from ToneProfile.Validate propagates unchanged.
            tone.Validate("tone");
        }
        catch (ArgumentOutOfRangeException exception)
        {
            throw DiagnosticMessage.InvalidData($"{DiagnosticMessage.Detail(exception)}", exception);
        }
    }

    private static void ValidateExtensionData(ProjectDocument document)
    {
        if (document.ExtensionData is null)
        {
            return;
        }

        // Keys are compared ordinally, so only the exact spelling "imageProcessing" is accepted,
        // even though declared properties match case-insensitively.
        var unknownKey = document.ExtensionData.Keys.FirstOrDefault(key =>
            !string.Equals(key, ProjectDocument.LegacyImageProcessingKey, StringComparison.Ordinal));
        if (unknownKey is not null)
        {
            throw DiagnosticMessage.InvalidData($"无法识别的工程字段 '{unknownKey}'。");
        }
    }

    public static bool IsKnownFamily(string family)
        => string.Equals(family, ProjectDocument.CdFamily, StringComparison.OrdinalIgnoreCase)
           || string.Equals(family, ProjectDocument.DvdFamily, StringComparison.OrdinalIgnoreCase)
           || string.Equals(family, ProjectDocument.BluRayFamily, StringComparison.OrdinalIgnoreCase);

    private static void ValidateGeometry(ProjectDocument document)
    {
        var geometry = document.Geometry;
        ValidatePositiveFinite(geometry.InnerRadiusMm, "innerRadiusMm");
        ValidatePositiveFinite(geometry.OuterRadiusMm, "outerRadiusMm");
        // Equal radii are rejected too, so the area between them is never empty.
        if (geometry.OuterRadiusMm <= geometry.InnerRadiusMm)
        {
            throw DiagnosticMessage.InvalidData($"outerRadiusMm 必须大于 innerRadiusMm。");
        }
        if (geometry.Sectors <= 0)
        {
            throw DiagnosticMessage.InvalidData($"sectors 必须大于 0。");
        }
        // DVD constraint: volume must end at an ECC-block (16-sector) boundary.
        if (document.IsDvd && geometry.Sectors % 16 != 0)
        {
            throw DiagnosticMessage.InvalidData($"DVD 的 sectors 必须是 16 的倍数。");
        }
        if (document.IsBluRay)
        {
            // Cluster alignment is checked before the capacity cap, so a misaligned count above
            // the cap reports the alignment error.
            if (geometry.Sectors % ProjectDocument.BluRaySectorsPerCluster != 0)
            {
                throw DiagnosticMessage.InvalidData($"蓝光的 sectors 必须是 {ProjectDocument.BluRaySectorsPerCluster} 的倍数。");
            }
            if (geometry.Sectors > ProjectDocument.BluRaySectorsPerLayer)
            {
                throw DiagnosticMessage.InvalidData(
                    $"蓝光 sectors 不能超过单层容量 {ProjectDocument.BluRaySectorsPerLayer:N0}。");
            }
            // Clamp to the 12cm Blu-ray disc's physical data zone (max 60 mm).
            if (geometry.OuterRadiusMm > 60.0)
            {
                throw DiagnosticMessage.InvalidData($"蓝光外半径不能超过 60 mm。");
            }
        }
        try
        {
            // Catching ArgumentException also covers its subclasses, such as
            // ArgumentOutOfRangeException, thrown by the coefficient check.
            DvdTrackGeometry.ValidatePitchCoefficients(
                geometry.PitchLinear, geometry.PitchQuadratic, geometry.PitchCubic);
        }
        catch (ArgumentException exception)
        {
            throw DiagnosticMessage.InvalidData($"轨距系数无效：{DiagnosticMessage.Detail(exception)}", exception);
        }
    }

    private static void ValidateLayers(ProjectDocument document)
    {
        if (document.Layers is null)
        {
            throw DiagnosticMessage.InvalidData($"layers 不能为空。");
        }
        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var layer in document.Layers)
        {
            if (layer is null)
            {
                throw DiagnosticMessage.InvalidData($"图层不能是 null。");
            }
            // Ids are compared ordinally, so "a" and "A" count as different layers. A blank id is
            // rejected before it reaches the set.
            if (string.IsNullOrWhiteSpace(layer.Id) || !seenIds.Add(layer.Id))
            {
                throw DiagnosticMessage.InvalidData($"图层 id '{layer.Id}' 为空或重复。");
            }
            if (string.IsNullOrWhiteSpace(layer.Name))
            {
                throw DiagnosticMessage.InvalidData($"图层 '{layer.Id}' 的 name 不能为空。");
            }
            if (string.IsNullOrWhiteSpace(layer.ImagePath))
            {
                throw DiagnosticMessage.InvalidData($"图层 '{layer.Id}' 的 imagePath 不能为空。");
            }
            ValidateFinite(layer.TranslateXMm, $"图层 '{layer.Id}' 的 translateXMm");
            ValidateFinite(layer.TranslateYMm, $"图层 '{layer.Id}' 的 translateYMm");
            ValidateFinite(layer.RotationDeg, $"图层 '{layer.Id}' 的 rotationDeg");
            // Scale must be strictly positive, while translations and rotation may be any finite
            // value, negative included.
            if (!double.IsFinite(layer.Scale) || layer.Scale <= 0)
            {
                throw DiagnosticMessage.InvalidData($"图层 '{layer.Id}' 的 scale 必须是大于 0 的有限数值。");
            }
        }
    }

    private static void ValidateOutputs(ProjectDocument document)
    {
        if (string.IsNullOrWhiteSpace(document.Outputs.OutputPath))
        {
            throw DiagnosticMessage.InvalidData($"outputs.outputPath 不能为空。");
        }
    }

    private static void ValidateThumbnail(string? thumbnailBase64)
    {
        if (thumbnailBase64 is null)
        {
            return;
        }
        // An empty string is rejected. The cap of 524,288 characters decodes to at most 393,216
        // bytes (524,288 × 3 / 4).
        if (thumbnailBase64.Length == 0 || thumbnailBase64.Length > MaxThumbnailBase64Chars)
        {
            throw DiagnosticMessage.InvalidData($"thumbnailPngBase64 长度超出允许范围。");
        }
        try
        {
            // Only the Base64 encoding is checked. The decoded bytes are discarded and not
            // inspected as a PNG.
            _ = Convert.FromBase64String(thumbnailBase64);
        }
        catch (FormatException exception)
        {
            throw DiagnosticMessage.InvalidData($"thumbnailPngBase64 不是有效的 Base64。", exception);
        }
    }

    private static ProjectDocument Deserialize(Stream stream, string sourceName)
    {
        try
        {
            // A file holding the JSON literal null deserializes to null and is reported as empty.
            var document = JsonSerializer.Deserialize<ProjectDocument>(stream, JsonOptions)
                ?? throw DiagnosticMessage.InvalidData($"{sourceName} 不能为空。");
            Validate(document);
            // The upgrade to the current schema happens only after Validate, so the schema-1 rules
            // (no Blu-ray fields) are checked against the version the file actually declared.
            return document.SchemaVersion == LegacySchemaVersion
                ? document with { SchemaVersion = CurrentSchemaVersion }
                : document;
        }
        catch (JsonException exception)
        {
            // JsonException positions are zero-based, hence +1 for a human-facing line and column.
            // They are nullable, and a null position stays null after +1.
            throw DiagnosticMessage.InvalidData(
                $"{sourceName} 格式有误（第 {exception.LineNumber + 1} 行，第 {exception.BytePositionInLine + 1} 列）：{DiagnosticMessage.Detail(exception)}",
                exception);
        }
    }

    private static void ValidatePositiveFinite(double value, string fieldName)
    {
        if (!double.IsFinite(value) || value <= 0)
        {
            throw DiagnosticMessage.InvalidData($"{fieldName} 必须是大于 0 的有限数值。");
        }
    }

    /// <summary>
    /// fieldName is a FormattableString so callers can pass interpolated labels that include the
    /// layer id.
    /// </summary>
    private static void ValidateFinite(double value, FormattableString fieldName)
    {
        if (!double.IsFinite(value))
        {
            throw DiagnosticMessage.InvalidData($"{fieldName} 必须是有限数值。");
        }
    }
}
