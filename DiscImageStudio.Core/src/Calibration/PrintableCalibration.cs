/*
 * Enumerations shared by the calibration code. They cover disc kinds, artwork styles, group roles,
 * sector sizes, and the result statuses of the angle-sweep, clock, radial-arc fit and sector-scale
 * checks.
 */
namespace DiscImageStudio.Core.Calibration;

public enum CalibrationAngleSweepStatus { InsufficientEvidence, ConflictingStations, Success }
public enum CalibrationArcBendDirection { Unknown, Clockwise, Counterclockwise }
public enum CalibrationArtwork
{
    SweptReference,
    FineCross,
    ClockRuler,
    RadialArcDashes,
    WideAddressBands,
    AngleSweepBands,
    ReferenceCross,
    SingleRadialLine,
    HalfDisc,
    WavyBoundary
}
public enum CalibrationClockStatus { InsufficientEvidence, ConflictingSectors, Success }
public enum CalibrationDiscKind { Cd, Dvd, BluRay }
public enum CalibrationGroupRole { Coarse, Fine, Validation }
public enum CalibrationRadialArcFitStatus { Success, InsufficientData, Ambiguous, Inconsistent }
public enum CalibrationSector { Coarse, Large, Medium, Small }
public enum CalibrationSectorScaleStatus { Unresolved, Disagree, OutsideDisc, Verified }
