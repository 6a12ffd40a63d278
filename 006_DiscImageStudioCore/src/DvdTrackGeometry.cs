using System.Runtime.Intrinsics;

namespace DiscImageStudio.Core;

// PLACEHOLDER: signatures only, replaced by the real spiral.
public sealed class DvdTrackGeometry
{
    public static void ValidatePitchCoefficients(double linear, double quadratic, double cubic) { }

    public static DvdTrackGeometry Create(double innerRadiusMm, double outerRadiusMm, double trackLengthMm,
        double pitchLinear, double pitchQuadratic, double pitchCubic) => throw new NotImplementedException();

    public double RadialGrowthPerRadianMm => throw new NotImplementedException();
    public double TotalAngleRadians => throw new NotImplementedException();
    public bool TryGetFastSamplingBounds(ref double margin, ref double tangentMargin, ref double curvatureBound) => throw new NotImplementedException();
    public (double Radius, double Angle) AtArcLengthFast(double arcLengthMm) => throw new NotImplementedException();
    public (Vector256<double> Radius, Vector256<double> Angle) AtArcLengthFast(Vector256<double> arcLengthMm) => throw new NotImplementedException();
    public double AngleAtRadius(double radiusMm) => throw new NotImplementedException();
    public double ArcLengthAtAngle(double angleRadians) => throw new NotImplementedException();
    public double RadiusAtArcLength(double arcLengthMm) => throw new NotImplementedException();
}
