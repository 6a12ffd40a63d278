using System.Text.Json.Serialization;

namespace DiscImageStudio.Core;

/// <summary>
/// CD geometry and physics preset.
/// </summary>
public sealed record CdDiscPresetDefinition(
    string Id,
    string DisplayName,
    string Description,
    long Sectors,
    double InnerRadiusMm,
    double OuterRadiusMm,
    double LinearVelocityMmPerSecond = 1200.0,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DisplayNameResourceKey = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DescriptionResourceKey = null);
