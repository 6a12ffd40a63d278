using System.Text.Json.Serialization;

namespace DiscImageStudio.Core;

/// <summary>
/// DVD geometry and physics preset.
/// </summary>
public sealed record DvdDiscPresetDefinition(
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
    double PitchCubic = 0.0);
