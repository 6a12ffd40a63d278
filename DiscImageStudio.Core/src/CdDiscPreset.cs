using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace DiscImageStudio.Cd;

/// <summary>
/// Null resource keys and Contributor are omitted when serializing. Pitch terms default to zero and
/// linear velocity to 1200 mm/s.
/// </summary>
public sealed record CdDiscPreset(
    string Id,
    string DisplayName,
    string Description,
    long Sectors,
    double InnerRadiusMm,
    double OuterRadiusMm,
    double LinearVelocityMmPerSecond = 1200.0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DisplayNameResourceKey = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DescriptionResourceKey = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Contributor = null,
    double PitchLinear = 0.0,
    double PitchQuadratic = 0.0,
    double PitchCubic = 0.0,
    bool IsCustom = false)
{
    /// <summary>
    /// Placeholder for custom parameters that have not been saved as a preset; IsCustom keeps the
    /// inputs as they are.
    /// </summary>
    [JsonIgnore]
    public static CdDiscPreset Manual { get; } = new(
        "__manual__", "自定义参数（未保存）", string.Empty, 359_849, 24.5, 56.8, IsCustom: true);
}
