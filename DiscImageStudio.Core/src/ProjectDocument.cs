/*
 * Defines the saved project model and the store that reads, checks and writes it as JSON.
 * ProjectDocument keeps the raw discFamily string and derives the typed family and related flags
 * from it without serializing them. ProjectJsonStore.Load opens a file and hands it to
 * Deserialize, which binds the JSON, runs Validate, and then raises schema 1 documents to version
 * 2 in memory. Save runs the same Validate first, sets the current schema version and drops
 * extension members. It then writes to a uniquely named temporary file beside the target and moves
 * that file over the target. Check failures, including rewrapped JSON and argument errors from
 * nested validators, surface as InvalidDataException.
 */
namespace DiscImageStudio.Core;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Versioned source project saved as a UTF-8 <c>.discproj</c> JSON document.</summary>
public sealed record ProjectDocument
{
    /// <summary>
    /// These are the on-disk discFamily values. Family lower-cases the stored string before
    /// matching, and IsKnownFamily compares ignoring case, so "DVD" and "dvd" are treated alike.
    /// </summary>
    public const string CdFamily = "cd";
    public const string DvdFamily = "dvd";
    public const string BluRayFamily = "bd";
    /// <summary>Blu-ray sector counts must be a multiple of this cluster length.</summary>
    public const int BluRaySectorsPerCluster = 32;
    /// <summary>Single-layer 25 GB user-data area in sectors.</summary>
    public const long BluRaySectorsPerLayer = 12219392L;
    public const int ThumbnailDecodeSize = 256;
    /// <summary>Legacy field tolerated on load and dropped on save.</summary>
    public const string LegacyImageProcessingKey = "imageProcessing";

    /// <summary>
    /// This is the only public constructor, so System.Text.Json binds JSON members to these
    /// parameters by name. Tone and BluRay may be absent and then default to null.
    /// </summary>
    public ProjectDocument(
        int SchemaVersion,
        string Name,
        string DiscFamily,
        ProjectGeometry Geometry,
        IReadOnlyList<ProjectLayer> Layers,
        ProjectOutputs Outputs,
        string CalibrationSessionPath,
        string ThumbnailPngBase64,
        DateTimeOffset CreatedUtc,
        DateTimeOffset ModifiedUtc,
        ToneProfile? Tone = null,
        ProjectBluRaySettings? BluRay = null)
    {
        this.SchemaVersion = SchemaVersion;
        this.Name = Name;
        this.DiscFamily = DiscFamily;
        this.Geometry = Geometry;
        this.Layers = Layers;
        this.Outputs = Outputs;
        this.CalibrationSessionPath = CalibrationSessionPath;
        this.ThumbnailPngBase64 = ThumbnailPngBase64;
        this.CreatedUtc = CreatedUtc;
        this.ModifiedUtc = ModifiedUtc;
        this.Tone = Tone;
        this.BluRay = BluRay;
    }

    /// <summary>
    /// The properties are init-only, so the store changes documents only through with-expressions,
    /// which produce modified copies.
    /// </summary>
    public int SchemaVersion { get; init; }
    public string Name { get; init; }
    public string DiscFamily { get; init; }
    public ProjectGeometry Geometry { get; init; }
    public IReadOnlyList<ProjectLayer> Layers { get; init; }
    public ProjectOutputs Outputs { get; init; }
    public string CalibrationSessionPath { get; init; }
    public string ThumbnailPngBase64 { get; init; }
    public DateTimeOffset CreatedUtc { get; init; }
    public DateTimeOffset ModifiedUtc { get; init; }
    /// <summary>Optional tone profile.</summary>
    public ToneProfile? Tone { get; init; }
    /// <summary>Blu-ray settings. Only allowed on BD projects.</summary>
    public ProjectBluRaySettings? BluRay { get; init; }

    /// <summary>The strongly typed optical family.</summary>
    [JsonIgnore]
    public OpticalDiscFamily Family => DiscFamily?.ToLowerInvariant() switch
    {
        DvdFamily => OpticalDiscFamily.Dvd,
        BluRayFamily => OpticalDiscFamily.BluRay,
        _ => OpticalDiscFamily.Cd,
    };

    /// <summary>
    /// The derived flags are kept out of JSON so only discFamily is persisted. A null or
    /// unrecognised family string falls through Family's default arm, so it counts as CD here.
    /// </summary>
    [JsonIgnore]
    public bool IsCd => Family == OpticalDiscFamily.Cd;

    [JsonIgnore]
    public bool IsDvd => Family == OpticalDiscFamily.Dvd;

    [JsonIgnore]
    public bool IsBluRay => Family == OpticalDiscFamily.BluRay;

    /// <summary>
    /// This is the display label from the typed family. For example, "bd" or "BD" gives "BD", while
    /// an unknown string such as "hd" gives "CD".
    /// </summary>
    [JsonIgnore]
    public string FamilyLabel => Family switch
    {
        OpticalDiscFamily.Dvd => "DVD",
        OpticalDiscFamily.BluRay => "BD",
        _ => "CD",
    };

    /// <summary>
    /// Unknown JSON members. Only the legacy <c>imageProcessing</c> member is accepted here.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? ExtensionData { get; set; }

    /// <summary>
    /// Outputs values in the same order as the constructor parameters, so positional deconstruction
    /// matches construction.
    /// </summary>
    public void Deconstruct(
        out int SchemaVersion,
        out string Name,
        out string DiscFamily,
        out ProjectGeometry Geometry,
        out IReadOnlyList<ProjectLayer> Layers,
        out ProjectOutputs Outputs,
        out string CalibrationSessionPath,
        out string ThumbnailPngBase64,
        out DateTimeOffset CreatedUtc,
        out DateTimeOffset ModifiedUtc,
        out ToneProfile? Tone,
        out ProjectBluRaySettings? BluRay)
    {
        SchemaVersion = this.SchemaVersion;
        Name = this.Name;
        DiscFamily = this.DiscFamily;
        Geometry = this.Geometry;
        Layers = this.Layers;
        Outputs = this.Outputs;
        CalibrationSessionPath = this.CalibrationSessionPath;
        ThumbnailPngBase64 = this.ThumbnailPngBase64;
        CreatedUtc = this.CreatedUtc;
        ModifiedUtc = this.ModifiedUtc;
        Tone = this.Tone;
        BluRay = this.BluRay;
    }
}

/// <summary>Persists and loads <see cref="ProjectDocument"/> as deterministic indented UTF-8 JSON.</summary>
public static class ProjectJsonStore
{
    /// <summary>
    /// Schema 1 is accepted only for CD and DVD projects. Load and Save both turn it into version
    /// 2.
    /// </summary>
    public const int CurrentSchemaVersion = 2;
    private const int LegacySchemaVersion = 1;
    public const string FileExtension = ".discproj";
    public const string FileFilter = "Disc Image Studio 工程|*.discproj";

    // Bounds memory before decoding the thumbnail.
    private const int MaxThumbnailBase64Chars = 512 * 1024;

    /// <summary>
    /// Reads are lenient: member names match ignoring case, and comments and trailing commas are
    /// skipped. Writes use camelCase names with indentation, and relaxed escaping leaves non-ASCII
    /// text such as the Chinese messages unescaped.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        AllowTrailingCommas = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNameCaseInsensitive = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        ReadCommentHandling = JsonCommentHandling.Skip,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true,
    };

    /// <summary>
    /// Builds a folder path under the user's Documents folder. Nothing here creates the folder.
    /// </summary>
    public static string GetDefaultProjectsDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DiscImageStudio Projects");

    /// <summary>
    /// The stream is disposed after Deserialize returns or throws. Error messages carry only the
    /// file name, not the full path.
    /// </summary>
    public static ProjectDocument Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var stream = File.OpenRead(path);
        return Deserialize(stream, Path.GetFileName(path));
    }

    public static void Save(string path, ProjectDocument document)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(document);
        // Validating before any file-system work means an invalid document creates neither the
        // directory nor a temporary file.
        Validate(document);

        // Resolving to a full path lets relative paths work against the current directory. A root
        // path has no parent directory, so GetDirectoryName returns null and the check below
        // rejects it.
        var target = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(target);
        if (string.IsNullOrEmpty(directory))
        {
            throw new ArgumentException("工程路径必须包含目录。", nameof(path));
        }
        Directory.CreateDirectory(directory);

        // Legacy imageProcessing is never re-emitted.
        var normalized = document with
        {
            SchemaVersion = CurrentSchemaVersion,
            ExtensionData = document.ExtensionData is { Count: > 0 } ? null : document.ExtensionData,
        };
        // The temporary name is a leading dot, the target file name, a hyphen-free GUID and
        // ".tmp". It sits in the target's directory, so the final move is a rename within one
        // folder.
        var temporaryPath = Path.Combine(
            directory,
            $".{Path.GetFileName(target)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // CreateNew fails rather than reuse an existing file, and FileShare.None blocks other
            // access while the JSON is written.
            using (var stream = new FileStream(
                       temporaryPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None))
            {
                JsonSerializer.Serialize(stream, normalized, JsonOptions);
                // Forcing the bytes to disk before the move means the renamed file already holds
                // the complete JSON.
                stream.Flush(flushToDisk: true);
            }
            // Replaces any existing project file at the target in one move.
            File.Move(temporaryPath, target, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone and this is skipped. If
            // serialization or the move fails, the partial temporary file is removed and the
            // exception still propagates.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Order matters here. The version checks run first, and the null checks on geometry and
    /// outputs come before the sub-validators that dereference them. An unknown family string
    /// counts as CD, so a bluRay block on it reports the BD-only error before the unknown-family
    /// error.
    /// </summary>
    public static void Validate(ProjectDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);

        // Only the exact values 1 and 2 pass.
        if (document.SchemaVersion is not (LegacySchemaVersion or CurrentSchemaVersion))
        {
            throw new InvalidDataException($"不支持 schemaVersion={document.SchemaVersion}；当前支持 {LegacySchemaVersion} 与 {CurrentSchemaVersion}。");
        }
        // For example, version 1 with discFamily "bd", or with any bluRay block, is rejected.
        if (document.SchemaVersion == LegacySchemaVersion &&
            (document.IsBluRay || document.BluRay is not null))
        {
            throw new InvalidDataException("schemaVersion 1 只包含 CD/DVD 工程，不能声明蓝光字段。");
        }
        if (!document.IsBluRay && document.BluRay is not null)
        {
            throw new InvalidDataException("bluRay 设置只用于蓝光工程。");
        }
        if (string.IsNullOrWhiteSpace(document.Name))
        {
            throw new InvalidDataException("工程名不能为空。");
        }
        if (!IsKnownFamily(document.DiscFamily))
        {
            throw new InvalidDataException(
                $"discFamily '{document.DiscFamily}' 无效；仅支持 '{ProjectDocument.CdFamily}'、" +
                $"'{ProjectDocument.DvdFamily}' 与 '{ProjectDocument.BluRayFamily}'。");
        }
        if (document.Geometry is null)
        {
            throw new InvalidDataException("geometry 不能为空。");
        }
        if (document.Outputs is null)
        {
            throw new InvalidDataException("outputs 不能为空。");
        }
        ValidateExtensionData(document);

        ValidateGeometry(document);
        ValidateLayers(document);
        ValidateOutputs(document);
        ValidateTone(document);
        ValidateThumbnail(document.ThumbnailPngBase64);
    }

    // Optional: absent is accepted; present values must be in range.
    private static void ValidateTone(ProjectDocument document)
    {
        if (document.Tone is not { } tone) return;
        // Only ArgumentOutOfRangeException from the tone's own check is converted. Any other
        // exception type passes through unchanged.
        try { tone.Validate(nameof(tone)); }
        catch (ArgumentOutOfRangeException exception)
        {
            throw new InvalidDataException(exception.Message, exception);
        }
    }

    /// <summary>
    /// A null or empty map passes. The key comparison is ordinal, so "ImageProcessing" counts as
    /// unknown, and the first non-legacy key found is the one reported.
    /// </summary>
    private static void ValidateExtensionData(ProjectDocument document)
    {
        if (document.ExtensionData is null)
        {
            return;
        }
        var unknown = document.ExtensionData.Keys.FirstOrDefault(key =>
            !string.Equals(key, ProjectDocument.LegacyImageProcessingKey, StringComparison.Ordinal));
        if (unknown is not null)
        {
            throw new InvalidDataException($"无法识别的工程字段 '{unknown}'。");
        }
    }

    /// <summary>Family names are compared case-insensitively.</summary>
    public static bool IsKnownFamily(string family) =>
        string.Equals(family, ProjectDocument.CdFamily, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(family, ProjectDocument.DvdFamily, StringComparison.OrdinalIgnoreCase) ||
        string.Equals(family, ProjectDocument.BluRayFamily, StringComparison.OrdinalIgnoreCase);

    private static void ValidateGeometry(ProjectDocument document)
    {
        var geometry = document.Geometry;
        ValidatePositiveFinite(geometry.InnerRadiusMm, "innerRadiusMm");
        ValidatePositiveFinite(geometry.OuterRadiusMm, "outerRadiusMm");
        // The outer radius must strictly exceed the inner one, so equal radii are rejected.
        if (geometry.OuterRadiusMm <= geometry.InnerRadiusMm)
        {
            throw new InvalidDataException("outerRadiusMm 必须大于 innerRadiusMm。");
        }
        if (geometry.Sectors <= 0)
        {
            throw new InvalidDataException("sectors 必须大于 0。");
        }
        // For example, 32016 sectors passes the DVD rule because 32016 / 16 = 2001. The same count
        // fails the Blu-ray cluster rule, since 32016 mod 32 = 16.
        if (document.IsDvd && geometry.Sectors % 16 != 0)
        {
            throw new InvalidDataException("DVD 的 sectors 必须是 16 的倍数。");
        }
        if (document.IsBluRay)
        {
            if (geometry.Sectors % ProjectDocument.BluRaySectorsPerCluster != 0)
                throw new InvalidDataException($"蓝光的 sectors 必须是 {ProjectDocument.BluRaySectorsPerCluster} 的倍数。");
            // The cap of 12,219,392 equals 381,856 clusters of 32 sectors, so the largest allowed
            // count also satisfies the cluster rule.
            if (geometry.Sectors > ProjectDocument.BluRaySectorsPerLayer)
                throw new InvalidDataException($"蓝光 sectors 不能超过单层容量 {ProjectDocument.BluRaySectorsPerLayer:N0}。");
            if (geometry.OuterRadiusMm > 60)
                throw new InvalidDataException("蓝光外半径不能超过 60 mm。");
            if (geometry.PitchLinear != 0 || geometry.PitchQuadratic != 0 || geometry.PitchCubic != 0)
                throw new InvalidDataException("蓝光使用恒定轨距，pitch 系数必须为 0。");
        }
        // This runs for every family. For Blu-ray the coefficients are already known to be zero at
        // this point, and any ArgumentException, including subclasses, is rewrapped with its
        // message.
        try
        {
            DvdTrackGeometry.ValidatePitchCoefficients(
                geometry.PitchLinear,
                geometry.PitchQuadratic,
                geometry.PitchCubic);
        }
        catch (ArgumentException exception)
        {
            throw new InvalidDataException($"轨距系数无效：{exception.Message}", exception);
        }
    }

    /// <summary>
    /// An empty layer list is accepted, but a null list or a null entry is not.
    /// </summary>
    private static void ValidateLayers(ProjectDocument document)
    {
        if (document.Layers is null)
        {
            throw new InvalidDataException("layers 不能为空。");
        }
        var ids = new HashSet<string>(StringComparer.Ordinal);
        foreach (var layer in document.Layers)
        {
            if (layer is null)
            {
                throw new InvalidDataException("图层不能是 null。");
            }
            // Ids are compared ordinally, so "a" and "A" are distinct. HashSet.Add returns false
            // on a repeat, so a duplicate and an empty id share one error.
            if (string.IsNullOrWhiteSpace(layer.Id) || !ids.Add(layer.Id))
            {
                throw new InvalidDataException($"图层 id '{layer.Id}' 为空或重复。");
            }
            if (string.IsNullOrWhiteSpace(layer.Name))
            {
                throw new InvalidDataException($"图层 '{layer.Id}' 的 name 不能为空。");
            }
            if (string.IsNullOrWhiteSpace(layer.ImagePath))
            {
                throw new InvalidDataException($"图层 '{layer.Id}' 的 imagePath 不能为空。");
            }
            ValidateFinite(layer.TranslateXMm, $"图层 '{layer.Id}' 的 translateXMm");
            ValidateFinite(layer.TranslateYMm, $"图层 '{layer.Id}' 的 translateYMm");
            ValidateFinite(layer.RotationDeg, $"图层 '{layer.Id}' 的 rotationDeg");
            // Translation and rotation may be zero or negative, but scale must be strictly
            // positive. NaN, infinities, zero and negatives are all rejected.
            if (!double.IsFinite(layer.Scale) || layer.Scale <= 0)
            {
                throw new InvalidDataException($"图层 '{layer.Id}' 的 scale 必须是大于 0 的有限数值。");
            }
        }
    }

    /// <summary>
    /// Only outputPath is checked among the output settings.
    /// </summary>
    private static void ValidateOutputs(ProjectDocument document)
    {
        if (string.IsNullOrWhiteSpace(document.Outputs.OutputPath))
        {
            throw new InvalidDataException("outputs.outputPath 不能为空。");
        }
    }

    /// <summary>
    /// Null means no thumbnail and passes, but an empty string is rejected. The length cap of
    /// 524,288 characters, about 393,216 decoded bytes, is checked before decoding so an oversized
    /// value is never allocated. The decoded bytes are discarded, so only Base64 syntax is checked.
    /// </summary>
    private static void ValidateThumbnail(string thumbnailBase64)
    {
        if (thumbnailBase64 is null)
        {
            return;
        }
        if (thumbnailBase64.Length is 0 or > MaxThumbnailBase64Chars)
        {
            throw new InvalidDataException("thumbnailPngBase64 长度超出允许范围。");
        }
        try
        {
            _ = Convert.FromBase64String(thumbnailBase64);
        }
        catch (FormatException exception)
        {
            throw new InvalidDataException("thumbnailPngBase64 不是有效的 Base64。", exception);
        }
    }

    /// <summary>
    /// A JSON literal null deserializes to a null document and is reported as empty. Validation
    /// runs on the stored version, so schema 1 rules apply before the in-memory upgrade.
    /// </summary>
    private static ProjectDocument Deserialize(Stream stream, string sourceName)
    {
        try
        {
            var document = JsonSerializer.Deserialize<ProjectDocument>(stream, JsonOptions);
            if (document is null)
            {
                throw new InvalidDataException($"{sourceName} 不能为空。");
            }
            Validate(document);
            return document.SchemaVersion == LegacySchemaVersion
                ? document with { SchemaVersion = CurrentSchemaVersion }
                : document;
        }
        catch (JsonException exception)
        {
            // JsonException positions are zero-based, hence the +1. The column is a byte offset,
            // so it can exceed the character column on lines with multi-byte UTF-8 text.
            throw new InvalidDataException(
                $"{sourceName} 格式有误（第 {exception.LineNumber + 1} 行，第 {exception.BytePositionInLine + 1} 列）：{exception.Message}",
                exception);
        }
    }

    /// <summary>
    /// IsFinite rejects NaN and both infinities, and the second test also rejects zero.
    /// </summary>
    private static void ValidatePositiveFinite(double value, string fieldName)
    {
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new InvalidDataException($"{fieldName} 必须是大于 0 的有限数值。");
        }
    }

    /// <summary>
    /// Any finite value passes, including zero and negatives.
    /// </summary>
    private static void ValidateFinite(double value, string fieldName)
    {
        if (!double.IsFinite(value))
        {
            throw new InvalidDataException($"{fieldName} 必须是有限数值。");
        }
    }
}
