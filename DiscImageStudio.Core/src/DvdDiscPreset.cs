using System.Text.Json.Serialization;

namespace DiscImageStudio.Dvd;

/// <summary>
/// DVD geometry and physics preset.
/// </summary>
public sealed record DvdDiscPreset(
    string Id,
    string DisplayName,
    string Description,
    uint TotalSectors,
    double InnerRadiusMm,
    double OuterRadiusMm,
    double ChannelBitLengthNm = 133.3,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DisplayNameResourceKey = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DescriptionResourceKey = null,
    double PitchLinear = 0.0,
    double PitchQuadratic = 0.0,
    double PitchCubic = 0.0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Contributor = null,
    bool IsCustom = false)
{
    /// <summary>
    /// Placeholder for custom parameters that have not been saved as a preset; IsCustom keeps the
    /// inputs as they are.
    /// </summary>
    [JsonIgnore]
    public static DvdDiscPreset Manual { get; } = new(
        "__manual__", "自定义参数（未保存）", string.Empty, 2_295_104, 24.0, 58.0, IsCustom: true);
}
