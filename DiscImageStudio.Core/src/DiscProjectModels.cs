/*
 * Immutable records holding a disc project's geometry, image layers, output options and Blu-ray
 * mapping flag, with a System.Text.Json attribute on one output field.
 */
using System.Numerics;
using System.Text.Json.Serialization;

namespace DiscImageStudio.Core;

/// <summary>
/// Each of the three pitch coefficients defaults to zero when not supplied.
/// </summary>
public sealed record ProjectGeometry(
    double InnerRadiusMm,
    double OuterRadiusMm,
    long Sectors,
    double PitchLinear = 0.0,
    double PitchQuadratic = 0.0,
    double PitchCubic = 0.0);

public sealed record ProjectLayer(
    string Id,
    string Name,
    string? ImagePath,
    bool Visible,
    double TranslateXMm,
    double TranslateYMm,
    double RotationDeg,
    double Scale);

public sealed record ProjectOutputs(
    string? OutputPath,
    bool WriteCue,
    string? DataDirectory,
    string VolumeLabel,
    bool Interleave,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool FilesAtOuterRing = false);

public sealed record ProjectBluRaySettings(bool InvertMapping = false);
