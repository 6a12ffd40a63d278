/*
 * Enumerations naming calibration disc kinds, sector sizes and the role each calibration group
 * plays.
 */
using System.Text.Json.Serialization;

namespace DiscImageStudio.Core.Calibration;

public enum CalibrationDiscKind
{
    Cd,
    Dvd,
    BluRay
}

public enum CalibrationSector
{
    Coarse,
    Large,
    Medium,
    Small
}

public enum CalibrationGroupRole
{
    Coarse,
    Fine,
    Validation
}
