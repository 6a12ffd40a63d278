using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace DiscImageStudio.Core;

/// <summary>
/// Null resource keys and Contributor are omitted when serializing. Pitch terms default to zero and
/// linear velocity to 1200 mm/s.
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
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DescriptionResourceKey = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Contributor = null,
    double PitchLinear = 0.0,
    double PitchQuadratic = 0.0,
    double PitchCubic = 0.0);
