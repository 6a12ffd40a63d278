using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace DiscImageStudio.BluRay;

/// <summary>
/// BD-R disc-geometry preset. A preset may carry the exact
/// <see cref="BluRayDiscParameters"/> measured from a real disc; the user may
/// also define their own. The runtime model remains generic and simple.
/// </summary>
public sealed record BluRayDiscPreset(
    string Id,
    string DisplayName,
    int LayerCount,
    BluRayDiscParameters? Geometry = null,
    bool InvertMapping = false,
    bool IsCustom = false)
{
    /// <summary>Placeholder for custom parameters that have not been saved as a preset.</summary>
    [JsonIgnore]
    public static BluRayDiscPreset Manual { get; } = new(
        "__manual__", "自定义参数（未保存）", 1, null, false, true);

    [JsonIgnore]
    public static IReadOnlyList<BluRayDiscPreset> BuiltIn { get; } = Array.AsReadOnly(new[]
    {
        new BluRayDiscPreset("bd-r-sl-25gb", "BD-R 单层 25 GB", 1),
        new BluRayDiscPreset("bd-r-ritek-10x", "铼德 BD-R 10x", 1,
            new BluRayDiscParameters(12_219_392, 1, 23.98822105616562, 58.023234731100764)),
        new BluRayDiscPreset("bd-r-verbatim-64099", "Verbatim BD-R (64099)", 1,
            new BluRayDiscParameters(12_219_392, 1, 23.987042157339335, 57.987960341783236)),
    });

    [JsonIgnore]
    public uint TotalSectors => Geometry?.TotalSectors ?? checked(BluRayDiscParameters.SectorsPerLayer * (uint)LayerCount);

    [JsonIgnore]
    public long ContentLength => (long)TotalSectors * BluRayDiscParameters.BytesPerSector;

    [JsonIgnore]
    public bool IsUserPreset => Geometry is not null && !IsCustom && !BuiltIn.Any(preset => preset.Id.Equals(Id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Without stored geometry, the default radii of 24 to 58 mm and a start angle of 0 apply.
    /// </summary>
    public BluRayDiscParameters CreateParameters() => Geometry ?? new BluRayDiscParameters(TotalSectors, LayerCount);

    /// <summary>
    /// Only built-in presets are searched; an unknown id, including a user preset's id, throws.
    /// </summary>
    public static BluRayDiscPreset Find(string id) =>
        BuiltIn.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
        ?? throw new ArgumentException($"Unknown BD-R preset '{id}'.", nameof(id));
}
